/*
 * Handles dial and drop requests for calls. OnDial stamps the passed call data as a new outgoing
 * call, copies it into the BL object's callData and journals it. OnDrop builds a Drop row from the
 * journal rows that BL already holds for the same call ID, appends it, and mirrors it into a new
 * callData. Both methods work on the BL instance given to the constructor, so they must not run
 * after Dispose has cleared it.
 */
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
			// Any exception is caught and ignored, so a failure partway through leaves objCallData
			// partly updated with no journal entry.
			try
			{
				// A new GUID makes every dial a separate call. Begin and End both start at the
				// current time.
				objCallData.CallID = Guid.NewGuid().ToString();
				objCallData.CallState = ENUM_CALLSTATE.eCSOffered;
				objCallData.Direction = ENUM_DIRECTION.eDirOutgoing;
				m_bl.dataSource = objCallData.DataSource;
				objCallData.Begin = DateTime.Now;
				objCallData.End = objCallData.Begin;

				// Call-Data an Datev übergeben
                if (objCallData.Direction == ENUM_DIRECTION.eDirOutgoing)
				{
					// Replaces any CallData that BL held before with the identity fields of this
					// call.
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

		/// <summary>
		/// Picks the outcome by priority: absence, then finished, then connected, then offered. If
		/// absence or finished rows exist, the End of the last such row is reused. A connected call
		/// becomes finished and an offered call becomes absence, in both cases ending now. With no
		/// matching rows, the new row carries only the index, call ID and Drop action.
		/// </summary>
		internal void OnDrop(IDatevCtiData objCallData)
		{ // Journal-Eintrag
			CallTableData callTableData = new CallTableData();
			// The row takes the counter value before it is incremented, so with CallDataCount at 4
			// this row gets index 4 and the counter becomes 5.
			callTableData.Index = m_bl.CallDataCount;
			m_bl.CallDataCount++;
			string callID = objCallData.CallID;

			// Alle Journal-Einträge, die die CallID beinhalten und absence sind
			IEnumerable<CallTableData> absenceRows = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSAbsence) select i;
			IEnumerable<CallTableData> connectedRows = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSConnected) select i;
			IEnumerable<CallTableData> finishedRows = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSFinished) select i;
			IEnumerable<CallTableData> offeredRows = from i in m_bl.TableData where (i.CallID == callID) where (i.CallState == ENUM_CALLSTATE.eCSOffered) select i;
			CallTableData lastCallRow;
			if (absenceRows.Any()) // vorhanden?
			{
				callTableData.CallState = ENUM_CALLSTATE.eCSAbsence;
				lastCallRow = absenceRows.Last();
				callTableData.End = lastCallRow.End;
			}
			else if (finishedRows.Any()) // vorhanden?
			{
				callTableData.CallState = ENUM_CALLSTATE.eCSFinished;
				lastCallRow = finishedRows.Last();
				callTableData.End = lastCallRow.End;
			}
			else if (connectedRows.Any()) // vorhanden?
			{ // ein vorhandener Anruf in "verbunden will aufgelegt werden"
				callTableData.CallState = ENUM_CALLSTATE.eCSFinished;
				lastCallRow = connectedRows.Last();
				callTableData.End = DateTime.Now;
			}
			else if (offeredRows.Any()) // vorhanden?
			{ // ein vorhandener Anruf in rufend will aufgelegt werden
				callTableData.CallState = ENUM_CALLSTATE.eCSAbsence;
				lastCallRow = offeredRows.Last();
				callTableData.End = DateTime.Now;
			}
			else
			{
				lastCallRow = null;
			}
			callTableData.Action = ActionType.Drop;
			callTableData.CallID = callID;
			if (lastCallRow != null)
			{
				callTableData.AdressatenID = lastCallRow.AdressatenID;
				callTableData.Adressatenname = lastCallRow.Adressatenname;
				callTableData.Begin = lastCallRow.Begin;
				callTableData.CalledNumber = lastCallRow.CalledNumber;
				callTableData.DataSource = lastCallRow.DataSource;
				callTableData.Direction = lastCallRow.Direction;
				callTableData.Note = lastCallRow.Note;
				callTableData.SyncID = lastCallRow.SyncID;
			}

			// Journal-Eintrag
			m_bl.TableData.Add(callTableData);

			// Replaces BL's callData with a copy of the drop row, including the chosen state and
			// end time.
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

		/// <summary>
		/// Only clears the reference; the BL object itself is not disposed here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_bl = null;
			}
		}
	}
}
