/*
 * Answers call-data requests from the recorded call table.
 */
using System;
using Datev.Cti.Buddylib;
using Datev.Sdd.Data.ClientPlugIn;
using System.Linq;

namespace Datev
{
    internal class CallHistoryImpl : IDisposable
    {
        private BL m_bl;

        public event AddTableEntryHandler OnNewTableEntry;

        internal CallHistoryImpl(BL bl)
        {
            m_bl = bl;
        }

        /// <summary>
        /// Fills the caller's object from the newest row with the same CallID, ignoring earlier
        /// GetCallData rows, then records this answer as a GetCallData row. For example, with rows
        /// NewCall, CallStateChanged and GetCallData for call A, the CallStateChanged row is used.
        /// With no match the object is left unchanged and nothing is recorded.
        /// </summary>
        internal void OnGetCallData(IDatevCtiData objCallData)
        {
            string CallID = objCallData.CallID;
            var CallTableDataList = from row in m_bl.TableData where (row.CallID == CallID) && (row.Action != ActionType.GetCallData) select row;

            if (CallTableDataList.Any())
            {
                // Last gives the most recently added matching row, since rows are appended in
                // order.
                CallTableData SearchedCallData = CallTableDataList.Last<CallTableData>();

                objCallData.AdressatenId = SearchedCallData.AdressatenID;
                objCallData.Adressatenname = SearchedCallData.Adressatenname;
                objCallData.Begin = SearchedCallData.Begin;
                objCallData.CalledNumber = SearchedCallData.CalledNumber;
                objCallData.CallState = SearchedCallData.CallState;
                objCallData.DataSource = SearchedCallData.DataSource;
                objCallData.Direction = SearchedCallData.Direction;
                objCallData.End = SearchedCallData.End;
                objCallData.Note = SearchedCallData.Note;
                objCallData.SyncID = SearchedCallData.SyncID;
                // Recorded after the copy, so the row shows the values just returned.
                m_bl.AddToTableData(ActionType.GetCallData, objCallData);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_bl = null;
            }
        }
    }
}
