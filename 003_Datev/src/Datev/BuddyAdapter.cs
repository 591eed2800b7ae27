/*
 * Exposes dial, drop and call-data requests to COM and hands each one to BL unchanged.
 */
using System;
using Datev.Cti.Buddylib;
using Datev.Sdd.Data.ClientPlugIn;
using System.Runtime.InteropServices;

namespace Datev
{
    /// <summary>
    /// Its Guid matches BL.ClsIDBuddy, and BL registers this object under that id in
    /// EnableComSystem.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Datev.BuddyAdapter")]
    [Guid("D8CA0C15-8585-494A-93DF-07D706629793")]
    internal class BuddyAdapter : IDatevCtiControl, IDatevCtiHistory, IDisposable
    {
        private BL m_bl;

        public BuddyAdapter(BL bl)
        {
            m_bl = bl;
        }

        public void Dial(object pCallData)
        {
            // The as cast yields null when the argument does not implement IDatevCtiData, and that
            // null is passed on.
            m_bl.OnDial(pCallData as IDatevCtiData);
        }

        public void Drop(object pCallData)
        {
            m_bl.OnDrop(pCallData as IDatevCtiData);
        }

        public void GetCallData(object pCallData)
        {
            m_bl.OnGetCallData(pCallData as IDatevCtiData);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only drops the link to BL.
                m_bl = null;
            }
        }
    }
}
