using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo.Tests.Network
{
    // A dcmtk tool run in its own temp dir on a free loopback port; Dispose stops it.
    internal sealed class Peer : IDisposable
    {
        internal readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "net" + Guid.NewGuid().ToString("N"))).FullName;
        internal readonly int Port = FreePort();
        private Process process;

        internal Peer Start(string tool, string args)
        {
            process = Launch(tool, args.Replace("{port}", Port.ToString()).Replace("{dir}", Dir), new StringBuilder());
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return this;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException(tool + " does not listen");
        }

        internal string File(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            System.IO.File.WriteAllText(path, text.Replace("{port}", Port.ToString()).Replace("{dir}", Dir));
            return path;
        }

        // Runs a tool to its end and returns its exit code and output.
        internal static string Run(string tool, string args, out int exitCode)
        {
            StringBuilder output = new StringBuilder();
            using (Process run = Launch(tool, args, output))
            {
                if (!run.WaitForExit(60000))
                    run.Kill();
                run.WaitForExit();
                exitCode = run.ExitCode;
            }
            return output.ToString();
        }

        // dcmdump's data set part of a file (meta header left out).
        internal static string Dump(string path)
        {
            int exitCode;
            string text = Run("dcmdump", "-q \"" + path + "\"", out exitCode);
            return text.Substring(text.IndexOf("# Dicom-Data-Set"));
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Launch(string tool, string args, StringBuilder output)
        {
            Process started = new Process { StartInfo = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            DataReceivedEventHandler append = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            started.OutputDataReceived += append;
            started.ErrorDataReceived += append;
            started.Start();
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
                process.Kill();
            process?.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    // The library's code that runs after its licence checks, and a small test image.
    internal static class Net
    {
        // What DicomAssociation.Open does after the Initiator check.
        internal static DicomAssociation Open(DicomAssociation association, int port, string calledAe, string callingAe = "SCU")
        {
            association.PrepareConnection().Connect("127.0.0.1", port, null, null, callingAe, calledAe, UidString.FromString(""), AddressFamily.InterNetwork, association.OnInitiateTls, "");
            return association;
        }

        internal static DicomAssociation Open(int port, string calledAe, params string[] contexts)
        {
            DicomAssociation association = new DicomAssociation();
            foreach (string context in contexts)
                association.RequestedContexts.Add(context);
            return Open(association, port, calledAe);
        }

        internal static T Listen<T>(T server, int port) where T : DicomServer
        {
            server.StartListening(port, "", AddressFamily.InterNetwork, null, ThreadPriority.Normal);
            return server;
        }

        internal static DicomDataSet Read(string path)
        {
            DicomDataSet dataSet = new DicomDataSet();
            using (Stream stream = File.OpenRead(path))
                new StreamSourceEntry(stream, false, ScanMode.Default, true, null, 0L).ReadFrom(dataSet, ScanMode.Default);
            return dataSet;
        }

        internal static string Write(DicomDataSet dataSet, string path)
        {
            using (Stream stream = File.Create(path))
                new StreamSourceEntry(stream, true, ScanMode.Small, true, dataSet.CompressedFrameStream, 0L).BeginStore(ScanMode.Small, dataSet, true, "1.2.840.10008.1.2.1", null, null);
            return path;
        }

        internal const string CT = "1.2.840.10008.5.1.4.1.1.2";

        internal static DicomDataSet Image(string patientName = "Net^Patient")
        {
            DicomDataSet dataSet = new DicomDataSet();
            dataSet.Add(Keyword.SOPClassUID, CT);
            dataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            dataSet.Add(Keyword.StudyInstanceUID, DicomGlobal.NewUID());
            dataSet.Add(Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
            dataSet.Add(Keyword.PatientName, patientName);
            dataSet.Add(Keyword.PatientID, "NET1");
            dataSet.Add(Keyword.Modality, "CT");
            dataSet.Add(Keyword.Rows, (ushort)2);
            dataSet.Add(Keyword.Columns, (ushort)2);
            dataSet.Add(Keyword.SamplesPerPixel, (ushort)1);
            dataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            dataSet.Add(Keyword.BitsAllocated, (ushort)16);
            dataSet.Add(Keyword.BitsStored, (ushort)12);
            dataSet.Add(Keyword.HighBit, (ushort)11);
            dataSet.Add(Keyword.PixelRepresentation, (ushort)0);
            dataSet.Add(Keyword.PixelData, new ushort[] { 1, 1000, 2000, 4000 });
            return dataSet;
        }
    }

    // A server whose query and normalised commands begin behind their licence checks.
    internal sealed class TestServer : DicomServer
    {
        internal override OperationBaseArgs ReceiveCommand(DicomAssociation association, DicomOperation operation, DicomCommand command, string sopClass, ushort status)
        {
            if (operation == DicomOperation.C_FIND || operation == DicomOperation.C_GET || operation == DicomOperation.C_MOVE)
                return ReceiveQuery(association, operation, command, sopClass, status);
            if (operation >= DicomOperation.N_GET && operation <= DicomOperation.N_DELETE)
                return ReceiveNormalised(association, operation, command, sopClass, status);
            return base.ReceiveCommand(association, operation, command, sopClass, status);
        }
    }
}
