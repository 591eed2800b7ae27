/*
 * Coordinates the simulated phone system: it registers a COM adapter so the office software can
 * send dial, drop and call-data requests, loads contact and institution lists, forwards outgoing
 * call events to the office software, and keeps a numbered table of every call action. Each
 * request or event passes through BL, which first records it with the script writer when one is
 * set, then hands it to ControlImpl, CallImpl or CallHistoryImpl. Those helpers append rows via
 * AddToTableData, and the table can be saved or reloaded as CSV or XML. SetCOMSystem switches the
 * adapter registration between normal, TEL003 and TEL009 test modes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using Datev.Cti.Buddylib;
using Datev.Cti.CTI_Script.Writer.Interface;
using Datev.Sdd.Data.ClientPlugIn;
using System.Resources;
using System.Collections.Generic;

namespace Datev
{
    /// <summary>
    /// Owns the adapter, helpers, contact lists and call table; Dispose releases them in turn.
    /// </summary>
    public class BL : IDisposable
    {
        public bool m_bQuit;				//true = quit
        public bool m_bShowSimple;			//true = show simple
        public bool m_bChangeForm;			//true = change form
        /// <summary>
        /// Read by CallImpl.NewCall to decide whether a failed notification is passed to
        /// SaveErrorMessage.
        /// </summary>
        public bool m_bEnableTrace;

        /// <summary>
        /// One of these two names is kept in dataSource; the setters below switch between them.
        /// </summary>
        public const string DataSourceAdressaten = "DATEV_Adressaten";
        public const string DataSourceInstitutionen = "DATEV_Institutionen";

        private BuddyAdapter objAdapter;
        private Guid uidAdapter;

        /// <summary>
        /// A bare object with no CTI interfaces, registered under ClsIDBuddy in TEL003 mode in
        /// place of the real adapter.
        /// </summary>
        private object TEL003Adapter = new object();
        /// <summary>
        /// Holds the id of whichever registration was made last, adapter or TEL003 object;
        /// DisableComSystem revokes by this id.
        /// </summary>
        private UInt32 regIDAdapter = 0;

        /// <summary>
        /// Next Index for a table row; it equals TableData.Count as long as rows are only added
        /// through the methods here.
        /// </summary>
        internal int CallDataCount;
        internal IList<CallTableData> TableData;

        internal string dataSource;

        /// <summary>
        /// Same GUID as the Guid attribute on BuddyAdapter, so TEL003 mode takes the adapter's
        /// identity.
        /// </summary>
        internal Guid ClsIDBuddy = new Guid("D8CA0C15-8585-494A-93DF-07D706629793");
        /// <summary>
        /// CallImpl looks up the office-software object under this id before every notification.
        /// </summary>
        internal Guid ClsIDDATEV = new Guid("A299D197-E7C3-43E2-8ACC-C608FC2A7806");

        private AdressatenList adressatenList = null;
        private AdressatenList onlyActiveAdressatenList = null;
        internal InstitutionenList institutionenList = null;
        internal ControlImpl controlImpl = null;
        internal CallImpl callImpl = null;
        internal CallHistoryImpl historyImpl = null;

        /// <summary>
        /// When set, every forwarding method records its step here before passing the call on.
        /// </summary>
        internal ScriptWriter scriptWriter = null;

        private System.Random rnd = null;
        /// <summary>
        /// Random.Next excludes its upper bound, so generated numbers run from 1 to 999999.
        /// </summary>
        internal const int BemerkungRandomMinLimit = 1;
        internal const int BemerkungRandomMaxLimit = 1000000;

        private bool bEnableForwardOutgoingCallAutomation;
        public CallData callData;
        /// <summary>
        /// Tracks which registration is live; the constructor leaves it Connected, and SetCOMSystem
        /// compares against it.
        /// </summary>
        internal ComToggleState comToggleState = ComToggleState.unknown;

        /// <summary>
        /// The adapter must be created before EnableComSystem, which registers it; so a new BL is
        /// reachable over COM straight away, with Adressaten as the data source.
        /// </summary>
        public BL()
        {
            m_bShowSimple = true;
            m_bQuit = false;
            m_bChangeForm = false;
            m_bEnableTrace = false;
            objAdapter = new BuddyAdapter(this);

            EnableComSystem();

            CallDataCount = 0;
            TableData = new System.Collections.Generic.List<CallTableData>();

            adressatenList = new AdressatenList();
            onlyActiveAdressatenList = new AdressatenList();
            institutionenList = new InstitutionenList();

            controlImpl = new ControlImpl(this);
            callImpl = new CallImpl(this);
            historyImpl = new CallHistoryImpl(this);

            bEnableForwardOutgoingCallAutomation = true;

            callData = null;

            dataSource = DataSourceAdressaten;

            rnd = new System.Random();
        }

        public AdressatenList AllAdressatenList
        {
            get { return adressatenList; }
        }

        public AdressatenList OnlyActiveAdressatenList
        {
            get { return onlyActiveAdressatenList; }
        }

        public InstitutionenList InstitutionenList
        {
            get { return institutionenList; }
        }

        public bool EnableForwardOutgoingCallAutomation
        {
            get { return bEnableForwardOutgoingCallAutomation; }
            set { bEnableForwardOutgoingCallAutomation = value; }
        }

        public void SetDataSourceOnDATEV_Adressaten()
        {
            dataSource = DataSourceAdressaten;
        }

        public void SetDataSourceOnDATEV_Institutionen()
        {
            dataSource = DataSourceInstitutionen;
        }

        /// <summary>
        /// Fills both lists from the data service proxy, all contacts first, then only active ones;
        /// on failure it sets m_bQuit and rethrows, so the caller sees the error.
        /// </summary>
        public void LoadAdressaten()
        {
            try
            {
                adressatenList.Init(Sdd.Data.ClientPlugIn.Proxy.Instance.RequestHelper, Sdd.Data.ClientPlugIn.Proxy.Instance.RequestHandler, AdressatenFilter.AllAdressaten);
                onlyActiveAdressatenList.Init(Sdd.Data.ClientPlugIn.Proxy.Instance.RequestHelper, Sdd.Data.ClientPlugIn.Proxy.Instance.RequestHandler, AdressatenFilter.OnlyActiveAdressaten);
            }
            catch (Exception e)
            {
                SaveErrorMessage(e);
                m_bQuit = true;
                throw;
            }
        }

        /// <summary>
        /// False both when loading failed and when it returned no entries.
        /// </summary>
        public bool InstitutionenAvailable
        {
            get
            {
                if (institutionenList != null && institutionenList.Count > 0)
                    return true;
                else
                    return false;
            }
        }

        public void LoadInstitutionen()
        {
            try
            {
                // Errors are swallowed; callers check InstitutionenAvailable rather than catch
                // anything.
                institutionenList.Init();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns text such as "Bemerkung 4711", a random number appended to a fixed prefix.
        /// </summary>
        internal string GenerateBemerkung()
        {
            return "Bemerkung " + rnd.Next(BemerkungRandomMinLimit, BemerkungRandomMaxLimit);
        }

        /// <summary>
        /// Copies the call fields into a new row stamped with the current time and the next Index;
        /// e.g. with CallDataCount 3 the row gets Index 3 and the counter becomes 4.
        /// </summary>
        internal void AddToTableData(ActionType action, CallData objCallData)
        {
            CallTableData obj = new CallTableData();
            obj.Index = CallDataCount;
            CallDataCount++;
            obj.Action = action;
            obj.AdressatenID = objCallData.AdressatenId;
            obj.Adressatenname = objCallData.Adressatenname;
            obj.Begin = objCallData.Begin;
            obj.CalledNumber = objCallData.CalledNumber;
            obj.CallID = objCallData.CallID;
            obj.CallState = objCallData.CallState;
            obj.DataSource = objCallData.DataSource;
            obj.Direction = objCallData.Direction;
            obj.End = objCallData.End;
            obj.Note = objCallData.Note;
            obj.SyncID = objCallData.SyncID;
            obj.TimeStamp = System.DateTime.Now;
            TableData.Add(obj);
        }

        /// <summary>
        /// Set only when TEL009 mode is chosen; while true OnDial throws before anything is
        /// recorded.
        /// </summary>
        internal bool showTEL09 = false;
        /// <summary>
        /// Moves from comToggleState to the requested mode, revoking the current registration first
        /// when needed, and returns the last registration call's result, or 0 when nothing changes.
        /// For example, from TEL003 a request for Connected revokes the TEL003 object and registers
        /// the adapter again. TEL009 is never stored in comToggleState: it only sets showTEL09, and
        /// from Connected it keeps the adapter registered and returns 0.
        /// </summary>
        internal uint SetCOMSystem(ComToggleState newcomToggleState)
        {
            switch (newcomToggleState)
            {
                case ComToggleState.Disconnected:
                    showTEL09 = false;
                    switch (comToggleState)
                    {
                        case ComToggleState.Connected:
                            return DisableComSystem();
                        case ComToggleState.Disconnected:
                            return 0;
                        case ComToggleState.TEL003:
                            return DisableComSystem();
                        case ComToggleState.TEL009:
                            return DisableComSystem();
                        default:
                            return 0;
                    }
                    break;
                case ComToggleState.TEL003:
                    showTEL09 = false;
                    switch (comToggleState)
                    {
                        case ComToggleState.Connected:
                            DisableComSystem();
                            return ActivateTEL003();
                        case ComToggleState.Disconnected:
                            return ActivateTEL003();
                        case ComToggleState.TEL003:
                            return 0;
                        case ComToggleState.TEL009:
                            return ActivateTEL003();
                        default:
                            return 0;
                    }
                    break;
                case ComToggleState.Connected:
                    showTEL09 = false;
                    switch (comToggleState)
                    {
                        case ComToggleState.Connected:
                            return 0;
                        case ComToggleState.Disconnected:
                            return EnableComSystem();
                        case ComToggleState.TEL003:
                            DisableComSystem();
                            return EnableComSystem();
                        case ComToggleState.TEL009:
                            DisableComSystem();
                            return EnableComSystem();
                        default:
                            return 0;
                    }
                    break;
                case ComToggleState.TEL009:
                    showTEL09 = true;
                    switch (comToggleState)
                    {
                        case ComToggleState.Connected:
                            return 0;
                        case ComToggleState.Disconnected:
                            return EnableComSystem();
                        case ComToggleState.TEL003:
                            DisableComSystem();
                            return EnableComSystem();
                        default:
                            return 0;
                    }
                    break;
                default:
                    // Any other value, including unknown, is rejected.
                    throw new NotImplementedException("BL.SetComSystem()");
            }
        }

        /// <summary>
        /// Registers the adapter under its own type GUID and stores the registration id in
        /// regIDAdapter; the state becomes Connected whatever result is returned.
        /// </summary>
        internal uint EnableComSystem()
        {
            // GetType().GUID reads the Guid attribute, so this is the same value as ClsIDBuddy.
            uidAdapter = objAdapter.GetType().GUID;

            uint uiResult = ROT.RegisterActiveObject(objAdapter, ref uidAdapter, 0, out regIDAdapter);

            comToggleState = ComToggleState.Connected;

            return uiResult;
        }

        /// <summary>
        /// Marks the state Disconnected and revokes the registration id held in regIDAdapter,
        /// whichever object that belongs to.
        /// </summary>
        internal uint DisableComSystem()
        {
            comToggleState = ComToggleState.Disconnected;
            return ROT.RevokeActiveObject(regIDAdapter, null);
        }

        /// <summary>
        /// Registers the bare TEL003Adapter object under ClsIDBuddy, overwriting regIDAdapter with
        /// the new id, so lookups under the adapter's GUID find an object without the CTI
        /// interfaces.
        /// </summary>
        public uint ActivateTEL003()
        {
            uint uiResult = ROT.RegisterActiveObject(TEL003Adapter, ref ClsIDBuddy, 0, out regIDAdapter);

            comToggleState = ComToggleState.TEL003;

            return uiResult;
        }

        /// <summary>
        /// Same copy as the CallData overload, for data that arrives over COM as IDatevCtiData.
        /// </summary>
        internal void AddToTableData(ActionType action, IDatevCtiData objCallData)
        {
            CallTableData obj = new CallTableData();
            obj.Index = CallDataCount;
            CallDataCount++;
            obj.Action = action;
            obj.AdressatenID = objCallData.AdressatenId;
            obj.Adressatenname = objCallData.Adressatenname;
            obj.Begin = objCallData.Begin;
            obj.CalledNumber = objCallData.CalledNumber;
            obj.CallID = objCallData.CallID;
            obj.CallState = objCallData.CallState;
            obj.DataSource = objCallData.DataSource;
            obj.Direction = objCallData.Direction;
            obj.End = objCallData.End;
            obj.Note = objCallData.Note;
            obj.SyncID = objCallData.SyncID;
            obj.TimeStamp = System.DateTime.Now;
            TableData.Add(obj);
        }

        /// <summary>
        /// Each forwarder below records the step with the script writer, when one is set, before
        /// passing the call on, so a recording holds the step even if the helper then throws.
        /// </summary>
        internal void NewCall(CallData objCallData, bool bDisplay)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.NewCall, objCallData);
            callImpl.NewCall(objCallData, bDisplay);
        }

        internal void NewJournal(CallData objCallData, bool bDisplay)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.NewJournal, objCallData);
            callImpl.NewJournal(objCallData, bDisplay);
        }

        internal void CallStateChanged(CallData objCallData, bool bDisplay)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.CallStateChanged, objCallData);
            callImpl.CallStateChanged(objCallData, bDisplay);
        }

        internal void CallAdressatChanged(CallData objCallData, bool bDisplay)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.CallAdressatChanged, objCallData);
            callImpl.CallAdressatChanged(objCallData, bDisplay);
        }

        internal void OnGetCallData(IDatevCtiData objCallData)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.GetCallData, objCallData);
            historyImpl.OnGetCallData(objCallData);
        }

        /// <summary>
        /// In TEL009 mode the exception is thrown before recording, so the dial never reaches the
        /// script or ControlImpl.
        /// </summary>
        internal void OnDial(IDatevCtiData objCallData)
        {
            if (showTEL09)
            {
                throw new TEL009Exception("Testexception #TEL009");
            }

            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.Dial, objCallData);
            controlImpl.OnDial(objCallData);
        }

        internal void OnDrop(IDatevCtiData objCallData)
        {
            if (scriptWriter != null)
                scriptWriter.RecordStep(CtiMethodes.Drop, objCallData);
            controlImpl.OnDrop(objCallData);
        }

        /// <summary>
        /// Resetting the counter makes the next row start again at Index 0.
        /// </summary>
        private void ClearTableData()
        {
            TableData.Clear();
            CallDataCount = 0;
        }

        /// <summary>
        /// The first line is skipped as the header written by ExportCSV; the table is cleared only
        /// after the file has opened, so an unreadable path leaves it untouched. Rows are
        /// renumbered from 0 in file order, and an error in CSVImport stops the loop with the
        /// earlier rows kept.
        /// </summary>
        internal void ImportCSV(string filePath)
        {
            StreamReader reader = null;
            try
            {
                reader = File.OpenText(filePath);
                string line;
                line = reader.ReadLine();
                ClearTableData();
                // An empty or header-only file still clears the table.
                while (!reader.EndOfStream)
                {
                    line = reader.ReadLine();

                    CallTableData obj = new CallTableData();
                    obj.CSVImport(line);
                    obj.Index = CallDataCount;
                    CallDataCount++;
                    TableData.Add(obj);
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Writes a header, then one line per row from CSVExport in table order; an error reaches
        /// the caller, and the file is closed either way.
        /// </summary>
        internal void ExportCSV(string filePath)
        {
            StreamWriter writer = null;
            try
            {
                writer = File.CreateText(filePath);
                // The header is skipped on import, so only the data lines carry meaning.
                writer.WriteLine("Action;CallID;CalledNumber;AdressatenID;AdressatenName;Begin;End;Direction;CallState;Note;SyncID;DataSource");
                foreach (CallTableData row in TableData)
                {
                    writer.WriteLine(row.CSVExport());
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Replaces the table with the TableRow elements found anywhere under the root; a root with
        /// no child elements leaves the existing table unchanged. Element names carry no namespace,
        /// so rows in a namespaced document are not found.
        /// </summary>
        internal void ImportXML(string filePath)
        {
            XDocument doc = null;
            try
            {
                doc = XDocument.Load(filePath);
                if ((doc.Root != null) && doc.Root.HasElements)
                {
                    ClearTableData();
                    var tableRows = from el in doc.Root.Descendants("TableRow") select el;
                    foreach (XElement el in tableRows)
                    {
                        CallTableData obj = new CallTableData();
                        obj.XMLImport(el);
                        obj.Index = CallDataCount;
                        CallDataCount++;
                        TableData.Add(obj);
                    }
                }
            }
            finally
            {
                doc = null;
            }
        }

        /// <summary>
        /// Each TableRow is built as an XmlElement, filled by CallTableData.XMLExport and written
        /// straight to the file inside a DataTable root, giving a layout ImportXML can read back.
        /// Load and write errors reach the caller.
        /// </summary>
        internal void ExportXML(string filePath)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlWriter xmlWriter = null;
            try
            {
                // Without settings, XmlWriter.Create writes UTF-8 to the given path.
                using (xmlWriter = XmlWriter.Create(filePath))
                {
                    if (xmlWriter != null)
                    {
                        xmlWriter.WriteStartDocument();
                        XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                        XmlElement root = xmlDoc.CreateElement("DataTable");

                        xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                        xmlDoc.AppendChild(root);

                        xmlWriter.WriteStartElement("DataTable");

                        foreach (CallTableData row in TableData)
                        {
                            XmlElement node = xmlDoc.CreateElement("TableRow");
                            row.XMLExport(xmlDoc, node);
                            root.AppendChild(node);
                            node.WriteTo(xmlWriter);
                        }
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndDocument();
                        xmlWriter.Flush();
                    }
                }
            }
            finally
            {
                if (xmlWriter != null)
                {
                    xmlWriter.Close();
                }
            }
        }

        internal void SaveErrorMessage(Exception ex)
        {
        }

        /// <summary>
        /// Revokes the ROT registration, releases the adapter, helpers, table and lists, then stops
        /// script recording.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Helpers are disposed, which only drops their link back to this BL; script recording is
        /// stopped even when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                SetCOMSystem(ComToggleState.Disconnected);
                if (objAdapter != null)
                {
                    objAdapter.Dispose();
                    objAdapter = null;
                }
                if (callImpl != null)
                {
                    callImpl.Dispose();
                    callImpl = null;
                }
                if (historyImpl != null)
                {
                    historyImpl.Dispose();
                    historyImpl = null;
                }
                if (controlImpl != null)
                {
                    controlImpl.Dispose();
                    controlImpl = null;
                }

                if (TableData != null)
                {
                    TableData.Clear();
                    TableData = null;
                }
                if (institutionenList != null)
                {
                    institutionenList.Clear();
                    institutionenList = null;
                }
                if (adressatenList != null)
                {
                    adressatenList.Clear();
                    adressatenList = null;
                }
                callData = null;
            }
            if (scriptWriter != null)
                scriptWriter.StopRecording();
        }
    }
}
