using System;
using System.Collections.Generic;
using System.Linq;
using Datev.Cti.Buddylib;

namespace Datev
{
	// Schnittstelle der Dial- Drop- und Einstellungseditor- Methode.
	internal class ControlImpl : IDisposable
	{
		private BL m_bl;
		public event AddTableEntryHandler OnNewTableEntry = null;
		public event OnDialMessageHandler OnDialDisplay = null;
		public event OnDropMessageHandler OnDropDisplay = null;
		public event OnDialPropertiesEditHandler OnDialParametersEdit = null;

		internal ControlImpl(BL bl)
		{
			m_bl = bl;
		}

		internal void OnDial(IDatevCtiData objCallData)
		{
			try
			{
				Guid callID = Guid.NewGuid();
				objCallData.CallID = callID.ToString();
				objCallData.CallState = ENUM_CALLSTATE.eCSOffered;
				objCallData.Direction = ENUM_DIRECTION.eDirOutgoing;
				m_bl.dataSource = objCallData.DataSource;
				objCallData.Begin = DateTime.Now;
				objCallData.End = objCallData.Begin;

				// Call-Data an Datev übergeben
                if (objCallData.Direction == ENUM_DIRECTION.eDirOutgoing)
				{
					m_bl.callData = new CallData();
					m_bl.callData.AdressatenId = objCallData.AdressatenId;
					m_bl.callData.Adressatenname = objCallData.Adressatenname;
					m_bl.callData.CalledNumber = objCallData.CalledNumber;
					m_bl.callData.DataSource = objCallData.DataSource;
					m_bl.callData.CallID = objCallData.CallID;
					m_bl.callData.SyncID = objCallData.SyncID;
				}

				// Journal-Eintrag
				m_bl.AddToTableData(ActionType.Dial, objCallData);
			}
			catch (Exception)
			{
			}
		}

		internal void OnDrop(IDatevCtiData objCallData)
		{ // Journal-Eintrag
			CallTableData callTableData = new CallTableData();
			callTableData.Index = m_bl.CallDataCount;
			m_bl.CallDataCount++;
			string callID = objCallData.CallID;

			// Alle Journal-Einträge, die die CallID beinhalten und absence sind
			IEnumerable<CallTableData> callTableList = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSAbsence) select i;
			IEnumerable<CallTableData> callTableList2 = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSConnected) select i;
			IEnumerable<CallTableData> callTableList3 = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSFinished) select i;
			IEnumerable<CallTableData> callTableList4 = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSOffered) select i;
			CallTableData callTableData2;
			if (callTableList.Any()) // vorhanden?
			{
				callTableData.CallState = ENUM_CALLSTATE.eCSAbsence;
				callTableData2 = callTableList.Last();
				callTableData.End = callTableData2.End;
			}
			else if (callTableList3.Any()) // vorhanden?
			{
				callTableData.CallState = ENUM_CALLSTATE.eCSFinished;
				callTableData2 = callTableList3.Last();
				callTableData.End = callTableData2.End;
			}
			else if (callTableList2.Any()) // vorhanden?
			{ // ein vorhandener Anruf in "verbunden will aufgelegt werden"
				callTableData.CallState = ENUM_CALLSTATE.eCSFinished;
				callTableData2 = callTableList2.Last();
				callTableData.End = DateTime.Now;
			}
			else if (callTableList4.Any()) // vorhanden?
			{ // ein vorhandener Anruf in rufend will aufgelegt werden
				callTableData.CallState = ENUM_CALLSTATE.eCSAbsence;
				callTableData2 = callTableList4.Last();
				callTableData.End = DateTime.Now;
			}
			else
			{
				callTableData2 = null;
			}
			callTableData.Action = ActionType.Drop;
			callTableData.CallID = callID;
			if (callTableData2 != null)
			{
				callTableData.AdressatenID = callTableData2.AdressatenID;
				callTableData.Adressatenname = callTableData2.Adressatenname;
				callTableData.Begin = callTableData2.Begin;
				callTableData.CalledNumber = callTableData2.CalledNumber;
				callTableData.DataSource = callTableData2.DataSource;
				callTableData.Direction = callTableData2.Direction;
				callTableData.Note = callTableData2.Note;
				callTableData.SyncID = callTableData2.SyncID;
			}

			// Journal-Eintrag
			m_bl.TableData.Add(callTableData);

			CallData callData = m_bl.callData = new CallData();
			callData.CallID = callTableData.CallID;
			callData.AdressatenId = callTableData.AdressatenID;
			callData.Adressatenname = callTableData.Adressatenname;
			callData.Begin = callTableData.Begin;
			callData.CalledNumber = callTableData.CalledNumber;
			callData.CallState = callTableData.CallState;
			callData.DataSource = callTableData.DataSource;
			callData.Direction = callTableData.Direction;
			callData.End = callTableData.End;
			callData.Note = callTableData.Note;
			callData.SyncID = callTableData.SyncID;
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
