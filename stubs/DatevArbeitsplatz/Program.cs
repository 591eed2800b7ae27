/*
 * Stand-in for the DATEV office software (the real one can't be had), the program on the other side
 * of the Running Object Table. The ROT stand-in (stubs/rot) is per process, so this program runs the
 * CTI simulator in its own process: it registers its notification object under DATEV's CLSID, which
 * prints each notification the simulator sends with its call data, runs the simulator through its
 * start, and takes DATEV's own requests as typed commands among the simulator's, sent through the
 * adapter it finds in the ROT under the simulator's CLSID:
 *   dial NUMBER NAME      Dial; prints the call data the simulator filled in
 *   drop CALLID           Drop
 *   getcalldata CALLID    GetCallData; prints the call data returned
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Datev;
using Datev.Cti.Buddylib;

namespace DatevArbeitsplatz
{
    /// <summary>DATEV's notification object: prints what DATEV receives.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A299D197-E7C3-43E2-8ACC-C608FC2A7806")]
    public class Notification : IDatevCtiNotification
    {
        private readonly TextWriter mOutput;

        public Notification(TextWriter aOutput)
        {
            mOutput = aOutput;
        }

        public void NewCall(object pCallData) => mOutput.WriteLine("DATEV NewCall: " + Program.Describe(pCallData));
        public void NewJournal(object pCallData) => mOutput.WriteLine("DATEV NewJournal: " + Program.Describe(pCallData));
        public void CallStateChanged(object pCallData) => mOutput.WriteLine("DATEV CallStateChanged: " + Program.Describe(pCallData));
        public void CallAdressatChanged(object pCallData) => mOutput.WriteLine("DATEV CallAdressatChanged: " + Program.Describe(pCallData));
    }

    /// <summary>The typed input: DATEV's commands are carried out here, the others go on to the simulator.</summary>
    public class Commands : TextReader
    {
        private static readonly Guid cSimulator = new Guid("D8CA0C15-8585-494A-93DF-07D706629793");
        private readonly TextReader mInput;
        private readonly TextWriter mOutput;

        public Commands(TextReader aInput, TextWriter aOutput)
        {
            mInput = aInput;
            mOutput = aOutput;
        }

        public override string ReadLine()
        {
            string vLine;
            while ((vLine = mInput.ReadLine()) != null)
            {
                string[] vWords = vLine.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string vCommand = vWords.Length > 0 ? vWords[0].ToLowerInvariant() : "";
                if (vCommand != "dial" && vCommand != "drop" && vCommand != "getcalldata")
                    return vLine;
                try
                {
                    Send(vCommand, vWords);
                }
                catch (Exception e)
                {
                    mOutput.WriteLine("DATEV " + vCommand + " failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
            return null;
        }

        private void Send(string aCommand, string[] aWords)
        {
            Guid vClsId = cSimulator;
            uint vHResult = Program.GetActiveObject(ref vClsId, IntPtr.Zero, out object vAdapter);
            if (vAdapter == null)
                throw new COMException("no CTI adapter registered", (int)vHResult);
            var vCall = new CallData { CallID = aWords[1] };
            switch (aCommand)
            {
                case "dial":
                    vCall = new CallData { CalledNumber = aWords[1], Adressatenname = aWords.Length > 2 ? aWords[2] : null, DataSource = BL.DataSourceAdressaten };
                    Interface<IDatevCtiControl>(vAdapter).Dial(vCall);
                    break;
                case "drop":
                    Interface<IDatevCtiControl>(vAdapter).Drop(vCall);
                    mOutput.WriteLine("DATEV drop: " + vCall.CallID);
                    return;
                default:
                    Interface<IDatevCtiHistory>(vAdapter).GetCallData(vCall);
                    break;
            }
            mOutput.WriteLine("DATEV " + aCommand + ": " + Program.Describe(vCall));
        }

        private static T Interface<T>(object aAdapter) where T : class
        {
            return aAdapter as T ?? throw new InvalidCastException("the object registered under the simulator's CLSID has no " + typeof(T).Name);
        }
    }

    public static class Program
    {
        [DllImport("oleaut32.dll")]
        internal static extern uint GetActiveObject(ref Guid aClsId, IntPtr aReserved, [MarshalAs(UnmanagedType.IUnknown)] out object aObject);

        [DllImport("oleaut32.dll")]
        private static extern uint RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object aObject, ref Guid aClsId, uint aFlags, out uint aRegistration);

        [DllImport("oleaut32.dll")]
        private static extern uint RevokeActiveObject(uint aRegistration, IntPtr aReserved);

        public static void Main()
        {
            Run(Console.In, Console.Out);
        }

        public static void Run(TextReader aInput, TextWriter aOutput)
        {
            Guid vClsId = typeof(Notification).GUID;
            RegisterActiveObject(new Notification(aOutput), ref vClsId, 0, out uint vRegistration);
            try
            {
                Datev.Program.Run(new Commands(aInput, aOutput), aOutput);
            }
            finally
            {
                RevokeActiveObject(vRegistration, IntPtr.Zero);
            }
        }

        internal static string Describe(object aCallData)
        {
            var d = (IDatevCtiData)aCallData;
            return "CallID=" + d.CallID + "; CalledNumber=" + d.CalledNumber + "; Adressatenname=" + d.Adressatenname + "; AdressatenId=" + d.AdressatenId
                + "; CallState=" + d.CallState + "; Direction=" + d.Direction + "; Begin=" + d.Begin.ToString("dd.MM.yyyy HH:mm:ss") + "; End=" + d.End.ToString("dd.MM.yyyy HH:mm:ss")
                + "; Note=" + d.Note + "; DataSource=" + d.DataSource + "; SyncID=" + d.SyncID;
        }
    }
}
