/*
 * Sends outgoing call events to the office-software object registered under BL.ClsIDDATEV and
 * records each delivered event in BL's call table. Every method looks that object up anew, throws
 * a localized error when it is absent, and does nothing when it lacks IDatevCtiNotification.
 * NewCall reports delivery failures to the caller; the other three swallow them.
 */
using System;
using Datev.Sdd.Data.ClientPlugIn;
using System.Resources;
using Datev.Cti.Buddylib;

namespace Datev
{
    internal class CallImpl : IDisposable
    {
        private BL m_bl;
        private ResourceManager resmanager;
        public event AddTableEntryHandler OnNewTableEntry;

        internal CallImpl(BL bl)
        {
            m_bl = bl;
            // Supplies the localized text for the missing-object error.
            resmanager = new ResourceManager(typeof(CtiSimResource));
        }

        /// <summary>
        /// A failed notification still gets a NewCall row, is passed to SaveErrorMessage only when
        /// tracing is on, and is rethrown; a successful one gets its row after delivery.
        /// </summary>
        internal void NewCall(CallData objCallData, bool bDisplay)
        {
            UInt32 uiReserved = 0;
            object objUnknown = null;

            // The lookup runs on every call, so nothing is cached between events.
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref uiReserved, out objUnknown);
            if (objUnknown != null)
            {
                try
                {
                    // An object lacking this interface yields null here, and the event is dropped
                    // without a row.
                    IDatevCtiNotification objNotification = objUnknown as IDatevCtiNotification;
                    if (objNotification != null)
                    {
                        objNotification.NewCall(objCallData);

                        if (objCallData != null)
                        {
                            m_bl.AddToTableData(ActionType.NewCall, objCallData);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (objCallData != null)
                    {
                        m_bl.AddToTableData(ActionType.NewCall, objCallData);
                    }
                    if (m_bl.m_bEnableTrace)
                        m_bl.SaveErrorMessage(e);
                    throw;
                }
            }
            else
            {
                // No registered object means no row is recorded.
                throw new Exception(resmanager.GetString("STR_NO_RESPONDING_DATEV_SYSTEM"));
            }
        }

        /// <summary>
        /// Records a NewJournal row only after delivery succeeds; any exception from the
        /// notification is swallowed, leaving no row and no error.
        /// </summary>
        internal void NewJournal(CallData objCallData, bool bDisplay)
        {
            UInt32 uiReserved = 0;
            object objUnknown = null;

            // Only the delivery and recording steps sit inside the try.
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref uiReserved, out objUnknown);
            if (objUnknown != null)
            {
                try
                {
                    IDatevCtiNotification objNotification = objUnknown as IDatevCtiNotification;
                    if (objNotification != null)
                    {
                        objNotification.NewJournal(objCallData);
                        m_bl.AddToTableData(ActionType.NewJournal, objCallData);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                throw new Exception(resmanager.GetString("STR_NO_RESPONDING_DATEV_SYSTEM"));
            }
        }

        /// <summary>
        /// Same pattern as NewJournal: row on success, silent on failure.
        /// </summary>
        internal void CallStateChanged(CallData objCallData, bool bDisplay)
        {
            UInt32 uiReserved = 0;
            object objUnknown = null;

            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref uiReserved, out objUnknown);
            if (objUnknown != null)
            {
                try
                {
                    IDatevCtiNotification objNotification = objUnknown as IDatevCtiNotification;
                    if (objNotification != null)
                    {
                        objNotification.CallStateChanged(objCallData);
                        m_bl.AddToTableData(ActionType.CallStateChanged, objCallData);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                throw new Exception(resmanager.GetString("STR_NO_RESPONDING_DATEV_SYSTEM"));
            }
        }

        /// <summary>
        /// Same pattern as NewJournal for a changed contact on the call.
        /// </summary>
        internal void CallAdressatChanged(CallData objCallData, bool bDisplay)
        {
            UInt32 uiReserved = 0;
            object objUnknown = null;

            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref uiReserved, out objUnknown);
            if (objUnknown != null)
            {
                try
                {
                    IDatevCtiNotification objNotification = objUnknown as IDatevCtiNotification;
                    if (objNotification != null)
                    {
                        objNotification.CallAdressatChanged(objCallData);
                        m_bl.AddToTableData(ActionType.CallAdressatChanged, objCallData);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                throw new Exception(resmanager.GetString("STR_NO_RESPONDING_DATEV_SYSTEM"));
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Drops the link to BL; the resource manager is left as is.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_bl = null;
            }
        }
    }
}
