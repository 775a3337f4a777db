// Stand-in for fo-dicom 4.x, which no registry here serves: only the members that Dicom.cs calls, doing their work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dicom
{
    public class DicomDictionary { public static readonly DicomDictionary Default = new DicomDictionary(); }

    public static class DicomTag
    {
        /// <summary>
        /// Tags here are plain uint constants with the group in the high 16 bits (0x0020000D is
        /// (0020,000D)), while fo-dicom's DicomTag members are DicomTag objects.
        /// </summary>
        public const uint StudyInstanceUID = 0x0020000D, CodeMeaning = 0x00080104, ConceptNameCodeSequence = 0x0040A043,
            ContentSequence = 0x0040A730, MeasuredValueSequence = 0x0040A300, NumericValue = 0x0040A30A,
            MeasurementUnitsCodeSequence = 0x004008EA, SamplesPerPixel = 0x00280002, PhotometricInterpretation = 0x00280004,
            NumberOfFrames = 0x00280008, Rows = 0x00280010, Columns = 0x00280011, BitsAllocated = 0x00280100, PixelData = 0x7FE00010;
    }

    public class DicomDataset
    {
        internal readonly Dictionary<uint, object> Items = new Dictionary<uint, object>();
        internal DicomTransferSyntax Syntax;

        public bool Contains(uint tag) => Items.ContainsKey(tag);

        public T Get<T>(uint tag) => (T)(Items[tag] is byte[] b && typeof(T) == typeof(string) ? Encoding.ASCII.GetString(b).Trim(' ', '\0') : Items[tag]);

        internal ushort US(uint tag) => BitConverter.ToUInt16(Get<byte[]>(tag), 0);

        internal static DicomDataset Read(byte[] b, bool isExplicit)
        {
            int p = 0;
            return Read(b, ref p, b.Length, isExplicit);
        }

        // Reads up to end or an item delimiter; an undefined length or a leading item tag makes a sequence,
        // but encapsulated pixel data is kept as its fragments.
        internal static DicomDataset Read(byte[] b, ref int p, int end, bool isExplicit)
        {
            var dataset = new DicomDataset();
            while (p < end)
            {
                uint tag = (uint)BitConverter.ToUInt16(b, p) << 16 | BitConverter.ToUInt16(b, p + 2);
                string vr = isExplicit && tag >> 16 != 0xFFFE ? Encoding.ASCII.GetString(b, p + 4, 2) : "";
                bool longLength = "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr);
                int header = vr != "" && longLength ? 12 : 8;
                int length = longLength ? BitConverter.ToInt32(b, p + header - 4) : BitConverter.ToUInt16(b, p + 6);
                p += header;
                if (tag == 0xFFFEE00D) break;
                if (length == -1 && tag == DicomTag.PixelData)
                {
                    int start = p;
                    while (BitConverter.ToUInt32(b, p) != 0xE0DDFFFE) p += 8 + BitConverter.ToInt32(b, p + 4);
                    p += 8;
                    dataset.Items[tag] = new ArraySegment<byte>(b, start, p - start).ToArray();
                }
                else if (vr == "SQ" || length == -1 || vr == "" && length >= 8 && BitConverter.ToUInt32(b, p) == 0xE000FFFE)
                {
                    var sequence = new DicomSequence();
                    int sequenceEnd = length == -1 ? end : p + length;
                    while (p < sequenceEnd)
                    {
                        uint item = BitConverter.ToUInt32(b, p);
                        int itemLength = BitConverter.ToInt32(b, p + 4);
                        p += 8;
                        if (item == 0xE0DDFFFE) break;
                        sequence.Items.Add(Read(b, ref p, itemLength == -1 ? sequenceEnd : p + itemLength, isExplicit));
                    }
                    dataset.Items[tag] = sequence;
                }
                else
                {
                    dataset.Items[tag] = new ArraySegment<byte>(b, p, length).ToArray();
                    p += length;
                }
            }
            return dataset;
        }
    }

    public class DicomSequence : IEnumerable<DicomDataset>
    {
        public readonly List<DicomDataset> Items = new List<DicomDataset>();
        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class DicomFile
    {
        public DicomDataset Dataset;
        internal byte[] Raw;
        internal string SOPClass, SOPInstance;

        // Preamble, "DICM", group 0002 in Explicit VR LE, then the data set as received.
        public void Save(string path)
        {
            var meta = new[] { Element(0x01, "OB", new byte[] { 0, 1 }), Element(0x02, "UI", Uid(SOPClass)), Element(0x03, "UI", Uid(SOPInstance)),
                Element(0x10, "UI", Uid(Dataset.Syntax.UID)), Element(0x12, "UI", Uid(DicomUID.Implementation)) }.SelectMany(e => e).ToArray();
            File.WriteAllBytes(path, new byte[128].Concat(Encoding.ASCII.GetBytes("DICM")).Concat(Element(0, "UL", BitConverter.GetBytes(meta.Length))).Concat(meta).ToArray());
            using (var file = new FileStream(path, FileMode.Append)) file.Write(Raw, 0, Raw.Length);
        }

        static byte[] Element(byte element, string vr, byte[] value) => new byte[] { 2, 0, element, 0 }.Concat(Encoding.ASCII.GetBytes(vr))
            .Concat(vr == "OB" ? new byte[2].Concat(BitConverter.GetBytes(value.Length)) : BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();

        internal static byte[] Uid(string uid) => Encoding.ASCII.GetBytes(uid.Length % 2 == 1 ? uid + "\0" : uid);
    }

    public enum DicomStorageCategory { None, Image }

    public class DicomUID
    {
        internal const string Implementation = "2.25.20261211";
        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");
        public string UID { get; }
        public DicomUID(string uid) { UID = uid; }

        /// <summary>
        /// Any UID under the storage prefix counts as Image here, structured-report classes such as
        /// 1.2.840.10008.5.1.4.1.1.88.33 included, whereas fo-dicom gives those the
        /// StructuredReport category.
        /// </summary>
        public DicomStorageCategory StorageCategory => UID.StartsWith("1.2.840.10008.5.1.4.1.1") ? DicomStorageCategory.Image : DicomStorageCategory.None;

        public static bool operator ==(DicomUID a, DicomUID b) => a?.UID == b?.UID;
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
        public override bool Equals(object o) => this == o as DicomUID;
        public override int GetHashCode() => UID.GetHashCode();
    }

    public class DicomTransferSyntax : DicomUID
    {
        DicomTransferSyntax(string suffix) : base("1.2.840.10008.1.2" + suffix) { }

        internal bool IsExplicit => UID != ImplicitVRLittleEndian.UID;
        internal bool IsEncapsulated => UID.Contains(".2.4.") || UID.EndsWith(".2.5");

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax(""),
            ExplicitVRLittleEndian = new DicomTransferSyntax(".1"), ExplicitVRBigEndian = new DicomTransferSyntax(".2"),
            JPEGProcess1 = new DicomTransferSyntax(".4.50"), JPEGProcess2_4 = new DicomTransferSyntax(".4.51"),
            JPEGProcess14 = new DicomTransferSyntax(".4.57"), JPEGProcess14SV1 = new DicomTransferSyntax(".4.70"),
            JPEGLSLossless = new DicomTransferSyntax(".4.80"), JPEGLSNearLossless = new DicomTransferSyntax(".4.81"),
            JPEG2000Lossless = new DicomTransferSyntax(".4.90"), JPEG2000Lossy = new DicomTransferSyntax(".4.91"),
            RLELossless = new DicomTransferSyntax(".5");
    }

    public static class DicomXML
    {
        /// <summary>
        /// Every non-sequence value goes out as base64 InlineBinary under its hex tag, with no vr,
        /// keyword or Value elements, unlike fo-dicom's Native DICOM Model writer.
        /// </summary>
        public static string WriteToXml(DicomDataset dataset) => "<NativeDicomModel>" + Attributes(dataset) + "</NativeDicomModel>";

        static string Attributes(DicomDataset dataset) => string.Concat(dataset.Items.Select(e => $"<DicomAttribute tag=\"{e.Key:X8}\">" +
            (e.Value is DicomSequence sequence ? string.Concat(sequence.Select(item => "<Item>" + Attributes(item) + "</Item>"))
            : "<InlineBinary>" + Convert.ToBase64String((byte[])e.Value) + "</InlineBinary>") + "</DicomAttribute>"));
    }
}

namespace Dicom.Network
{
    public interface INetworkStream { Stream AsStream(); }

    public interface IDicomServer : IDisposable { bool IsListening { get; } void Stop(); }

    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCStoreProvider { DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request); void OnCStoreRequestException(string tempFileName, Exception e); }

    public interface IDicomCEchoProvider { DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request); }

    public enum DicomRejectResult { Permanent = 1 }
    public enum DicomRejectSource { ServiceUser = 1 }
    public enum DicomRejectReason { CalledAENotRecognized = 7 }
    public enum DicomAbortSource { }
    public enum DicomAbortReason { }

    public class DicomStatus { internal ushort Code; public static readonly DicomStatus Success = new DicomStatus(), ProcessingFailure = new DicomStatus { Code = 0x0110 }; }

    public class DicomResponse { internal DicomStatus Status; }
    public class DicomCEchoRequest { }
    public class DicomCEchoResponse : DicomResponse { public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) { Status = status; } }
    public class DicomCStoreResponse : DicomResponse { public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) { Status = status; } }

    public class DicomCStoreRequest
    {
        public DicomDataset Dataset;
        public DicomUID SOPInstanceUID;
        public DicomFile File;
    }

    public class DicomPresentationContext
    {
        internal byte ID, Result = 3;
        internal List<string> Proposed = new List<string>();
        internal DicomTransferSyntax Accepted;
        public DicomUID AbstractSyntax;

        // Accepts the first of the given syntaxes that the caller proposed.
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] syntaxes)
        {
            Accepted = syntaxes.FirstOrDefault(s => Proposed.Contains(s.UID));
            Result = (byte)(Accepted == null ? 4 : 0);
        }
    }

    public class DicomAssociation
    {
        internal byte[] Head;
        public string CalledAE;
        public List<DicomPresentationContext> PresentationContexts = new List<DicomPresentationContext>();
    }

    class TcpStream : INetworkStream
    {
        readonly TcpClient client;
        public TcpStream(TcpClient client) { this.client = client; }
        public Stream AsStream() => client.GetStream();
    }

    public class DicomServer : IDicomServer
    {
        TcpListener listener;
        public bool IsListening { get; private set; }

        public static IDicomServer Create<T>(int port, object userState) where T : DicomService
        {
            var server = new DicomServer { listener = new TcpListener(IPAddress.Any, port), IsListening = true };
            server.listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var service = (T)Activator.CreateInstance(typeof(T), new TcpStream(server.listener.AcceptTcpClient()), Encoding.ASCII, null);
                        service.UserState = userState;
                        new Thread(service.Run) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { server.IsListening = false; }
            }) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            IsListening = false;
            listener.Stop();
        }

        public void Dispose() => Stop();
    }

    public abstract class DicomService
    {
        readonly Stream stream;
        DicomAssociation association;
        DicomDataset command;
        bool done;
        public object UserState { get; set; }

        /// <summary>
        /// The fallback encoding and logger are ignored here; fo-dicom uses them to decode text and
        /// to log.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Dicom.Log.Logger log) { this.stream = stream.AsStream(); }

        protected Task SendAssociationAcceptAsync(DicomAssociation a)
        {
            association = a;
            var items = new List<byte[]> { a.Head, Pack(0x10, 2, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1")) };
            foreach (var pc in a.PresentationContexts)
                items.Add(Pack(0x21, 2, new byte[] { pc.ID, 0, pc.Result, 0 }, Pack(0x40, 2, Encoding.ASCII.GetBytes(pc.Accepted?.UID ?? pc.Proposed[0]))));
            items.Add(Pack(0x50, 2, Pack(0x51, 2, BigEndian(0x10000, 4)), Pack(0x52, 2, Encoding.ASCII.GetBytes(DicomUID.Implementation))));
            return Send(2, items.ToArray());
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            done = true;
            return Send(3, new byte[] { 0, (byte)result, (byte)source, (byte)reason });
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            done = true;
            return Send(6, new byte[4]);
        }

        Task Send(byte type, params byte[][] parts)
        {
            var pdu = Pack(type, 4, parts);
            stream.Write(pdu, 0, pdu.Length);
            return Task.CompletedTask;
        }

        // type, reserved, big-endian length of `size` bytes, then the parts.
        static byte[] Pack(byte type, int size, params byte[][] parts)
        {
            var value = parts.SelectMany(p => p).ToArray();
            return new byte[] { type, 0 }.Concat(BigEndian(value.Length, size)).Concat(value).ToArray();
        }

        static byte[] BigEndian(int value, int size) => Enumerable.Range(1, size).Select(i => (byte)(value >> 8 * (size - i))).ToArray();

        static int BigEndian(byte[] b, int p, int size) => b.Skip(p).Take(size).Aggregate(0, (v, x) => v << 8 | x);

        byte[] Read(int size)
        {
            var b = new byte[size];
            for (int r = 0, n; r < size; r += n)
                if ((n = stream.Read(b, r, size - r)) == 0) throw new EndOfStreamException();
            return b;
        }

        internal void Run()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            MemoryStream commandBytes = new MemoryStream(), dataBytes = new MemoryStream();
            try
            {
                while (!done)
                {
                    byte[] header = Read(6), b = Read(BigEndian(header, 2, 4));
                    if (header[0] == 1) provider.OnReceiveAssociationRequestAsync(Associate(b)).Wait();
                    else if (header[0] == 5) provider.OnReceiveAssociationReleaseRequestAsync().Wait();
                    else if (header[0] == 7)
                    {
                        provider.OnReceiveAbort((DicomAbortSource)b[2], (DicomAbortReason)b[3]);
                        done = true;
                    }
                    else if (header[0] == 4)
                        for (int p = 0; p < b.Length; p += 4 + BigEndian(b, p, 4))
                        {
                            byte id = b[p + 4], control = b[p + 5];
                            ((control & 1) != 0 ? commandBytes : dataBytes).Write(b, p + 6, BigEndian(b, p, 4) - 2);
                            if ((control & 2) == 0) continue;
                            if ((control & 1) != 0)
                            {
                                command = DicomDataset.Read(commandBytes.ToArray(), false);
                                if (command.US(0x00000800) != 0x0101) continue;
                            }
                            Dispatch(id, dataBytes.ToArray());
                            commandBytes.SetLength(0);
                            dataBytes.SetLength(0);
                        }
                }
            }
            catch (Exception e) { error = e; }
            stream.Close();
            provider.OnConnectionClosed(error);
        }

        static DicomAssociation Associate(byte[] b)
        {
            var a = new DicomAssociation { CalledAE = Encoding.ASCII.GetString(b, 4, 16).Trim(), Head = b.Take(68).ToArray() };
            for (int p = 68; p < b.Length; p += 4 + BigEndian(b, p + 2, 2))
            {
                if (b[p] != 0x20) continue;
                var pc = new DicomPresentationContext { ID = b[p + 4] };
                for (int q = p + 8; q < p + 4 + BigEndian(b, p + 2, 2); q += 4 + BigEndian(b, q + 2, 2))
                {
                    string uid = Encoding.ASCII.GetString(b, q + 4, BigEndian(b, q + 2, 2)).TrimEnd('\0');
                    if (b[q] == 0x30) pc.AbstractSyntax = new DicomUID(uid); else pc.Proposed.Add(uid);
                }
                a.PresentationContexts.Add(pc);
            }
            return a;
        }

        void Dispatch(byte id, byte[] data)
        {
            string sopClass = command.Get<string>(0x00000002), sopInstance = null;
            ushort field = 0x8030;
            DicomStatus status;
            // Any command other than C-ECHO (0x0030) is handled as a C-STORE here, where fo-dicom
            // dispatches C-FIND, C-MOVE and the rest to their own providers.
            if (command.US(0x00000100) == 0x0030) status = ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest()).Status;
            else
            {
                field = 0x8001;
                sopInstance = command.Get<string>(0x00001000);
                var provider = (IDicomCStoreProvider)this;
                try
                {
                    var syntax = association.PresentationContexts.First(pc => pc.ID == id).Accepted;
                    var dataset = DicomDataset.Read(data, syntax.IsExplicit);
                    dataset.Syntax = syntax;
                    var file = new DicomFile { Dataset = dataset, Raw = data, SOPClass = sopClass, SOPInstance = sopInstance };
                    status = provider.OnCStoreRequest(new DicomCStoreRequest { Dataset = dataset, SOPInstanceUID = new DicomUID(sopInstance), File = file }).Status;
                }
                catch (Exception e)
                {
                    provider.OnCStoreRequestException(null, e);
                    status = DicomStatus.ProcessingFailure;
                }
            }
            var elements = new List<byte[]> { Element(0x0002, DicomFile.Uid(sopClass)), Element(0x0100, BitConverter.GetBytes(field)),
                Element(0x0120, BitConverter.GetBytes(command.US(0x00000110))), Element(0x0800, BitConverter.GetBytes((ushort)0x0101)),
                Element(0x0900, BitConverter.GetBytes(status.Code)) };
            if (sopInstance != null) elements.Add(Element(0x1000, DicomFile.Uid(sopInstance)));
            var group = elements.SelectMany(e => e).ToArray();
            var set = Element(0x0000, BitConverter.GetBytes(group.Length)).Concat(group).ToArray();
            Send(4, BigEndian(set.Length + 2, 4), new byte[] { id, 3 }, set);
        }

        // Implicit VR Little Endian element of the command group 0000.
        static byte[] Element(ushort element, byte[] value) =>
            new byte[] { 0, 0, (byte)element, (byte)(element >> 8) }.Concat(BitConverter.GetBytes(value.Length)).Concat(value).ToArray();
    }
}

namespace Dicom.Log
{
    public class Logger { }
}

namespace Dicom.Imaging
{
    public class DicomPixelData
    {
        public int Width, Height, NumberOfFrames, SamplesPerPixel, BitsAllocated;

        /// <summary>
        /// newPixelData is ignored here, unlike fo-dicom, where true creates a new, empty pixel
        /// data element.
        /// </summary>
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false) => new DicomPixelData
        {
            Width = dataset.US(DicomTag.Columns),
            Height = dataset.US(DicomTag.Rows),
            BitsAllocated = dataset.US(DicomTag.BitsAllocated),
            SamplesPerPixel = dataset.US(DicomTag.SamplesPerPixel),
            NumberOfFrames = dataset.Contains(DicomTag.NumberOfFrames) ? int.Parse(dataset.Get<string>(DicomTag.NumberOfFrames)) : 1
        };
    }

    public class RenderedImage
    {
        internal Bitmap Bitmap;
        public T As<T>() => (T)(object)Bitmap;
    }

    public class DicomImage
    {
        readonly DicomDataset dataset;
        readonly int frame;

        public DicomImage(DicomDataset dataset, int frame = 0)
        {
            this.dataset = dataset;
            this.frame = frame;
        }

        public RenderedImage RenderImage()
        {
            var pd = DicomPixelData.Create(dataset);
            string photometric = dataset.Get<string>(DicomTag.PhotometricInterpretation);
            bool rgb = photometric == "RGB" && pd.BitsAllocated == 8;
            // Encapsulated syntaxes and any photometric other than 8-bit RGB or 8/16-bit
            // MONOCHROME throw here, while fo-dicom also renders palette and YBR images.
            if (dataset.Syntax.IsEncapsulated || !rgb && !(photometric.StartsWith("MONOCHROME") && (pd.BitsAllocated == 8 || pd.BitsAllocated == 16)))
                throw new NotSupportedException(photometric + " in " + dataset.Syntax.UID);
            int w = pd.Width, h = pd.Height, s = pd.SamplesPerPixel;
            byte[] data = dataset.Get<byte[]>(DicomTag.PixelData);
            var values = Enumerable.Range(frame * w * h * s, w * h * s).Select(i => pd.BitsAllocated == 16 ? BitConverter.ToUInt16(data, 2 * i) : data[i]).ToArray();
            // Grey levels are stretched from this frame's minimum to its maximum, so values 0 to
            // 210 map 210 to 255; window and rescale attributes are not read, while fo-dicom
            // applies them.
            int min = rgb ? 0 : values.Min(), range = rgb ? 255 : Math.Max(1, values.Max() - min);
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var bits = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var rows = new byte[bits.Stride * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        int g = (values[(y * w + x) * s + (s == 3 ? 2 - c : 0)] - min) * 255 / range;
                        rows[y * bits.Stride + x * 3 + c] = (byte)(photometric == "MONOCHROME1" ? 255 - g : g);
                    }
            Marshal.Copy(rows, 0, bits.Scan0, rows.Length);
            bmp.UnlockBits(bits);
            return new RenderedImage { Bitmap = bmp };
        }
    }
}
