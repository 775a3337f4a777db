/*
 * Holds a measurement box name, set once at construction.
 */
namespace Dicom
{
    public class MeasurementBoxDicom
    {
        public string Name { get; }

        public MeasurementBoxDicom(string name)
        {
            Name = name;
        }
    }
}
