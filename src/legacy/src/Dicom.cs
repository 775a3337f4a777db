/*
 * Runs a DICOM storage listener that saves each received object as a .dcm file, renders it to a
 * .jpg, writes an .avi for multi-frame pixel data, and reports fetal measurements found in its
 * structured content. Server owns the listening socket and a one-second countdown timer, and
 * passes itself as user state, so each CStoreSCP connection reads the image folder and called AE
 * title from it and calls back into it. Every stored object restarts a ten-second countdown that
 * ends with one last ReceiveImage event. Measurement lookup is driven by the static
 * MeasurementsBoxDicom table, whose keys are compared with code meanings in the received content
 * tree.
 */
using Dicom;
using Dicom.Imaging;
using Dicom.Log;
using Dicom.Network;
using Lormebex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.IO;


namespace Dicom
{
    public class Server
    {
        /// <summary>
        /// Listening server created by Start; isListing reports false until Start has run.
        /// </summary>
        IDicomServer server;
        /// <summary>
        /// One-second countdown timer created in ServerListen; ReceiveImages starts it and
        /// Timer_Elapsed stops it.
        /// </summary>
        System.Timers.Timer timer;

        /// <summary>
        /// Folder for stored files; while it is empty, CStoreSCP answers every store request with
        /// ProcessingFailure.
        /// </summary>
        public string tempPathForImages = "";
        /// <summary>
        /// Called AE title that incoming associations must match exactly, including case, or they
        /// are rejected.
        /// </summary>
        public string AE = "LORMEBEX";
        /// <summary>
        /// Raised with a Hashtable keyed by code meaning, one entry per recognised measurement.
        /// </summary>
        public event Action<Hashtable> UpdateMeasurementsValues;
        /// <summary>
        /// Raised with sender 1 on each countdown tick and with a null sender when the countdown
        /// ends.
        /// </summary>
        public event EventHandler ReceiveImage;
        public bool isListing() { return server != null && server.IsListening; }

        /// <summary>
        /// Order matters here: tempPathForImages must be set before Start so the first connection
        /// already sees the folder.
        /// </summary>
        public void ServerListen(int port, string ae, string dir)
        {
            // Reading DicomDictionary.Default loads the default tag dictionary before any
            // association arrives.
            var res = DicomDictionary.Default;
            tempPathForImages = dir;
            this.Start(port, ae);

            timer = new System.Timers.Timer();
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = 1000;
            Lormebex.Util.Util.showErrorIfDebug("DICOM ServerListen" + port.ToString() + ae);
        }
        /// <summary>
        /// Seconds left before the final ReceiveImage(null) event; ReceiveImages resets it to 10.
        /// </summary>
        int delaySecond;
        /// <summary>
        /// Each tick counts down by one second. For a countdown of 10, ticks one through nine raise
        /// ReceiveImage with sender 1, and the tenth raises it with null and stops the timer. That
        /// final signal therefore comes ten seconds after the last received image.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            delaySecond--;
            if (delaySecond == 0)
            {
                if (ReceiveImage != null)
                {
                    ReceiveImage(null, null);
                }
                timer.Stop();
                return;
            }
            if (ReceiveImage != null)
            {
                ReceiveImage(1, null);
            }
        }


        /// <summary>
        /// Called once for each stored object. Resetting to 10 while the timer is already running
        /// only lengthens the countdown and does not start a second timer.
        /// </summary>
        public void ReceiveImages()
        {
            delaySecond = 10;
            if (!timer.Enabled)
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Forwards measurements gathered by CStoreSCP to subscribers, and does nothing when there
        /// are none.
        /// </summary>
        public void updateMeasurements(Hashtable measurements)
        {
            if (UpdateMeasurementsValues != null)
            {
                UpdateMeasurementsValues(measurements);
            }
        }

        /// <summary>
        /// Passing this as user state is what lets each CStoreSCP reach AE, tempPathForImages and
        /// the callbacks through UserState.
        /// </summary>
        public void Start(int port, string ae)
        {
            AE = ae;
            server = DicomServer.Create<CStoreSCP>(port, this);
        }

        public void Stop()
        {
            server.Stop();
            server.Dispose();
        }

        /// <summary>
        /// Returns the first installed codec whose FormatID equals the format's Guid, or null if
        /// none matches. CStoreSCP uses it to pick the JPEG encoder.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

    }

    /// <summary>
    /// Handles one association at a time. It accepts or rejects the association, answers echo
    /// requests, and runs the store pipeline for each C-STORE request.
    /// </summary>
    public class CStoreSCP : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
    {
        /// <summary>
        /// Used for Verification contexts, which carry no pixel data.
        /// </summary>
        private static DicomTransferSyntax[] AcceptedTransferSyntaxes = new DicomTransferSyntax[]{
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };

        /// <summary>
        /// Used for every storage SOP class, so compressed images are accepted as well as
        /// uncompressed ones.
        /// </summary>
        private static DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new DicomTransferSyntax[]{
            // Lossless
            DicomTransferSyntax.JPEGLSLossless,
            DicomTransferSyntax.JPEG2000Lossless,
            DicomTransferSyntax.JPEGProcess14SV1,
            DicomTransferSyntax.JPEGProcess14,
            DicomTransferSyntax.RLELossless,
            // Lossy
            DicomTransferSyntax.JPEGLSNearLossless,
            DicomTransferSyntax.JPEG2000Lossy,
            DicomTransferSyntax.JPEGProcess1,
            DicomTransferSyntax.JPEGProcess2_4,
            // Uncompressed
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };
        /// <summary>
        /// Static, so the file counter is shared by every connection. Interlocked.Increment gives
        /// each stored object its own number even when associations run in parallel.
        /// </summary>
        private static int imageIdx;

        public CStoreSCP(INetworkStream stream, System.Text.Encoding fallbackEncoding, Dicom.Log.Logger log) : base(stream, fallbackEncoding, log)
        {

        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
        }

        public void OnConnectionClosed(Exception exception)
        {
        }

        /// <summary>
        /// Builds dir plus a timestamp to the second, an underscore and the counter padded to at
        /// least three digits, with no extension. For example, 7 becomes "007" and 1234 stays
        /// "1234". Callers append .dcm, .jpg or .avi to the result.
        /// </summary>
        public String getNextFileName(String dir, int number)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yy_MM_dd_HH_mm_ss"));
            sb.Append("_");
            sb.Append(number.ToString("000"));

            return System.IO.Path.Combine(dir, sb.ToString());
        }
        /// <summary>
        /// Returns ProcessingFailure if no folder is configured or anything in the save or render
        /// steps throws. A failed .dcm save is rethrown so that it reaches the outer catch. A
        /// failed JPEG render falls back to starting the external dcm2img program and does not wait
        /// for it to finish. Only after a successful pass does it notify the Server and extract
        /// measurements.
        /// </summary>
        public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
        {
            try
            {
                Lormebex.Util.Util.showErrorIfDebug("OnCStoreRequest start");
                String study = request.Dataset.Get<string>(DicomTag.StudyInstanceUID);
                String uid = request.SOPInstanceUID.UID;
                String path = "";
                if (UserState is Server)
                {
                    path = (UserState as Server).tempPathForImages;
                }
                if (path == "")
                {
                    Lormebex.Util.Util.showErrorIfDebug("OnCStoreRequest path null");
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                // The counter is incremented before the name is built, so the first file gets
                // number 001.
                path = getNextFileName(path, System.Threading.Interlocked.Increment(ref imageIdx));

                Lormebex.Util.Util.showErrorIfDebug("path=" + path);
                // Pixel data is checked only so that multi-frame objects can be detected for the
                // AVI step; objects without PixelData skip it.
                DicomPixelData pixeldata = request.Dataset.Contains(DicomTag.PixelData) ? DicomPixelData.Create(request.Dataset, false) : null;
                try
                {

                    Lormebex.Util.Util.showErrorIfDebug("try save dcm:" + path + ".dcm");
                    request.File.Save(path + ".dcm");
                    Lormebex.Util.Util.showErrorIfDebug("save dcm:" + path + ".dcm");
                }
                catch (Exception e)
                {
                    Lormebex.Util.Util.showErrorIfDebug(e);
                    throw;
                }
                try
                {
                    Lormebex.Util.Util.showErrorIfDebug("try convert to jpg");
                    // Only frame 0 is rendered, and it is saved as JPEG at quality 100.
                    Bitmap bmp = new DicomImage(request.Dataset,0).RenderImage().As<Bitmap>();
                    
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                    bmp.Save(path + ".jpg", Server.GetEncoder(ImageFormat.Jpeg), ep);
                }
				catch {
                    try
                    {
                        ProcessStartInfo startInfoBmp = new ProcessStartInfo();

                        startInfoBmp.FileName = "./dcmtk/dcm2img.exe";
                        // Both paths are wrapped in quotes so folders containing spaces stay
                        // single arguments.
                        startInfoBmp.Arguments = "\"" + path + ".dcm\" \"" + path + ".jpg\"";
                        startInfoBmp.CreateNoWindow = true;
                        startInfoBmp.UseShellExecute = false;

                        Process.Start(startInfoBmp);
                    }
                    catch (Exception e)
                    {
                        Lormebex.Util.Util.showErrorIfDebug(e);
                    }
                }
                    Lormebex.Util.Util.showErrorIfDebug("convert to jpg:" + path + ".jpg");
                    // An object with more than one frame also gets an .avi holding all of its
                    // frames.
                    if (pixeldata != null && pixeldata.NumberOfFrames > 1)
                    {
                        createAvi(path + ".avi", request.Dataset);
                    }
                
            }
            catch (Exception e)
            {
                Lormebex.Util.Util.showErrorIfDebug(e);
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
            // Measurements are collected only when the object carries a ContentSequence. The event
            // still fires if none of its entries are recognised.
            if (UserState is Server)
            {
                (UserState as Server).ReceiveImages();
                if (request.Dataset.Contains(DicomTag.ContentSequence))
                {
                    Hashtable measurements = new Hashtable();
                    walkAllDicomSequences(request.Dataset.Get<DicomSequence>(DicomTag.ContentSequence), measurements);
                    (UserState as Server).updateMeasurements(measurements);
                }
            }
            
            DicomXML.WriteToXml(request.File.Dataset);
            return new DicomCStoreResponse(request, DicomStatus.Success);
        }
        /// <summary>
        /// Depth-first walk of a content tree. An item whose ConceptNameCodeSequence carries a
        /// CodeMeaning that is a MeasurementsCapture key adds an entry holding name, value, unit
        /// and measureBox. Only the first occurrence of each meaning is kept. Any exception ends
        /// the walk silently and keeps the entries already added.
        /// </summary>
        public void walkAllDicomSequences(DicomSequence contentSequence, System.Collections.Hashtable measurements)
        {
            try
            {
                foreach (DicomDataset item in contentSequence)
                {
                    DicomXML.WriteToXml(item);

                    if (item.Contains(DicomTag.ConceptNameCodeSequence))
                    foreach (DicomDataset codeSequence in item.Get<DicomSequence>(DicomTag.ConceptNameCodeSequence))
                    {
                        if (codeSequence.Contains(DicomTag.CodeMeaning))
                        {
                            string meaning = codeSequence.Get<string>(DicomTag.CodeMeaning);
                            DicomXML.WriteToXml(codeSequence);
                            if (MeasurementsBoxDicom.MeasurementsCapture.Keys.Contains(meaning))
                            {
                                string[] findings = SearchDicomForValue(item);

                                Hashtable measurement = new Hashtable();
                                measurement.Add("name", meaning);
                                measurement.Add("value", findings[0]);
                                measurement.Add("unit", findings[1]);
                                measurement.Add("measureBox", MeasurementsBoxDicom.MeasurementsCapture[meaning]);

                                if (!measurements.ContainsKey(meaning))
                                {
                                    measurements.Add(meaning, measurement);
                                }
                            }


                        }
                    }


                    // Nested content items are walked with the same measurements table, so
                    // duplicates are detected across all levels.
                    if (item.Contains(DicomTag.ContentSequence))
                    {

                        DicomSequence seqDataSet = item.Get<DicomSequence>(DicomTag.ContentSequence);
                        this.walkAllDicomSequences(seqDataSet, measurements);
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Returns a pair of value and unit taken from the first MeasuredValueSequence item. For an
        /// item with NumericValue "45.2" and unit meaning "mm", the result is {"45.2", "mm"}.
        /// Missing parts come back as empty strings, and an empty sequence yields {"", ""}.
        /// </summary>
        private static string[] SearchDicomForValue(DicomDataset item)
        {
            string returnValue = "";
            string returnValueUnit = "";
            DicomXML.WriteToXml(item);
            if (item.Contains(DicomTag.MeasuredValueSequence))
            {
                DicomSequence seqMeasuredDataSet = item.Get<DicomSequence>(DicomTag.MeasuredValueSequence);
                int itemMeasuredCount = seqMeasuredDataSet.Items.Count;
                DicomDataset itemMeasured = itemMeasuredCount > 0 ? seqMeasuredDataSet.Items[0] : new DicomDataset();
                if (itemMeasured.Contains(DicomTag.NumericValue))
                {
                    returnValue += itemMeasured.Get<string>(DicomTag.NumericValue);
                }
                if (itemMeasured.Contains(DicomTag.MeasurementUnitsCodeSequence))
                {
                    DicomSequence seqMeasuredUnitsDataSet = itemMeasured.Get<DicomSequence>(DicomTag.MeasurementUnitsCodeSequence);
                    DicomDataset itemMeasuredUnit = seqMeasuredUnitsDataSet.Items[0];
                    if (itemMeasuredUnit.Contains(DicomTag.CodeMeaning))
                    {
                        returnValueUnit += itemMeasuredUnit.Get<string>(DicomTag.CodeMeaning);
                    }
                }

            }
            return new string[] { returnValue, returnValueUnit };
        }


        
        /// <summary>
        /// The Bitmap returned by Open serves as the drawing surface. Each frame is rendered, drawn
        /// into it scaled to the pixel data's width and height, and then AddFrame, which takes no
        /// image argument, is called. Close finishes the file.
        /// </summary>
        public void createAvi(String filename, DicomDataset dataset)
        {
            var pd = DicomPixelData.Create(dataset, false);

            var aviManager = new AviWriter2();

            Bitmap imageFrame = aviManager.Open(filename, 10, pd.Width, pd.Height);

            for (int f = 0; f < pd.NumberOfFrames; f++)
            {
                using (Graphics g = Graphics.FromImage(imageFrame)) g.DrawImage(new DicomImage(dataset, f).RenderImage().As<Bitmap>(), 0, 0, pd.Width, pd.Height);
                aviManager.AddFrame();

            }
            aviManager.Close();
        }

        /// <summary>
        /// For 8-bit indexed input, each byte becomes an opaque grey pixel written into the passed
        /// bitmap with rows flipped: with imheight 4, input row 0 lands on y = 3. Any other format
        /// is copied raw into a new bitmap, so the array must match the bitmap's stride layout.
        /// </summary>
        public Bitmap ByteArrayToBitmap(Bitmap bmp, byte[] byteIn, int imwidth, int imheight, PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormat.Format8bppIndexed) {
                for (int height = 0; height < imheight; height++)
                {
                    for (int width = 0; width < imwidth; width++)
                    {
                        bmp.SetPixel(width, imheight - height - 1, System.Drawing.Color.FromArgb(255, byteIn[(height * imwidth) + width], byteIn[(height * imwidth) + width], byteIn[(height * imwidth) + width]));

                    }
                }

                return bmp;
            }
           var bitmap = new Bitmap(imwidth, imheight, pixelFormat);
            //Bitmap dimension must match with dicom pixel data dimension

            var mLockBitmap = bitmap.LockBits(new Rectangle(0, 0, imwidth, imheight),ImageLockMode.WriteOnly, pixelFormat);
            var ptr = mLockBitmap.Scan0;
            Marshal.Copy(byteIn, 0, ptr, byteIn.Length);
            bitmap.UnlockBits(mLockBitmap);
            return bitmap;
        }

        /// <summary>
        /// Same lookup as Server.GetEncoder: the first codec whose FormatID matches the format, or
        /// null.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {

            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
        public void OnCStoreRequestException(string tempFileName, Exception e)
        {
            Lormebex.Util.Util.showErrorIfDebug(e);
            // let library handle logging and error response
        }

        /// <summary>
        /// Every echo request gets Success.
        /// </summary>
        public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
        {
            return new DicomCEchoResponse(request, DicomStatus.Success);
        }

        /// <summary>
        /// Rejects the association if there is no Server user state or if the called AE title
        /// differs from Server.AE. Otherwise Verification contexts get the plain transfer syntaxes,
        /// and any SOP class with a storage category gets the image list. Other contexts are left
        /// as they are.
        /// </summary>
        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            if (!(UserState is Server) || association.CalledAE != (UserState as Server).AE)
            {
                Lormebex.Util.Util.showErrorIfDebug("OnReceiveAssociationRequest SendAssociationReject");
                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CalledAENotRecognized);
            }

            foreach (var pc in association.PresentationContexts)
            {
                if (pc.AbstractSyntax == DicomUID.Verification) pc.AcceptTransferSyntaxes(AcceptedTransferSyntaxes);
                else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                    pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
            }

            return SendAssociationAcceptAsync(association);
        }

        /// <summary>
        /// Release requests are always acknowledged; no per-association state is kept to clean up.
        /// </summary>
        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            return SendAssociationReleaseResponseAsync();
        }

    }

    /// <summary>
    /// Static lookup from DICOM code meanings to measurement box names. Keys must match CodeMeaning
    /// text exactly, since the dictionary uses the default case-sensitive comparer.
    /// </summary>
    public class MeasurementsBoxDicom
    {
        /// <summary>
        /// Each key is a code meaning; its list holds the measurement boxes that take that
        /// measurement.
        /// </summary>
        public static Dictionary<string, List<MeasurementBoxDicom>> MeasurementsCapture;

        public static Dictionary<string, string> CheckBox4NumericBox = new Dictionary<string, string>();

        /// <summary>
        /// TextBoxNames must be computed last, because GetMeasurementNames reads
        /// MeasurementsCapture and would throw while it is still null.
        /// </summary>
        static MeasurementsBoxDicom()
        {
            CheckBox4NumericBox["KoscNosowaDlugosc"] = "KoszNosowaCheck";
            CheckBox4NumericBox["HL"] = "checkBox11";

            MeasurementsCapture = new Dictionary<string, List<MeasurementBoxDicom>>();
            MeasurementsCapture["Crown Rump Length"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("CRL") };
            MeasurementsCapture["Biparietal Diameter"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("BPD") };
            MeasurementsCapture["Abdominal Circumference"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("AC") };
            MeasurementsCapture["Head Circumference"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("HC") };
            MeasurementsCapture["Femur Length"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("FL") };
            MeasurementsCapture["Trans Cerebellar Diameter"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("TCDSzerokosc") };
            MeasurementsCapture["Humerus length"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("HL") };
            MeasurementsCapture["Nuchal Fold thickness"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("NL") };
            MeasurementsCapture["Nuchal Translucency"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("NT") };
            MeasurementsCapture["Nasal bone"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("KoscNosowaDlugosc") };
            MeasurementsCapture["Gestational Sac Diameter"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("SrednicaPecherzyka") };
            MeasurementsCapture["Yolk Sac length"] = new List<MeasurementBoxDicom> { new MeasurementBoxDicom("SrednicaZoltkowego") };



            TextBoxNames = GetMeasurementNames();
        }

        public static string[] TextBoxNames;

        /// <summary>
        /// Flattens every list in dictionary order into box names, one name per
        /// MeasurementBoxDicom.
        /// </summary>
        public static string[] GetMeasurementNames()
        {
            return MeasurementsCapture.Values.SelectMany(list => list) // Flattens all lists into a single IEnumerable<MeasurementBoxDicom>
                                                    .Select(m => m.Name) // Selects the Name property from each MeasurementBoxDicom
                                                    .ToArray(); // Converts the result to a string array
        }
        /// <summary>
        /// Reverse lookup by linear scan that returns the first key whose list contains the name,
        /// for example "HL" gives "Humerus length". Returns null when no list contains the name.
        /// </summary>
        public static string GetKeyForMeasurementName(string name)
        {
            foreach (var kvp in MeasurementsCapture)
            {
                if (kvp.Value.Any(m => m.Name == name))
                {
                    return kvp.Key;
                }
            }
            return null;
        }

    }


}
