/*
 * The data of one call, as the simulator hands it to the office software and keeps it in BL.
 */
using System;
using System.Runtime.InteropServices;
using Datev.Cti.Buddylib;

namespace Datev
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class CallData : IDatevCtiData
    {
        public string CallID { get; set; }
        public string SyncID { get; set; }
        public ENUM_DIRECTION Direction { get; set; }
        public DateTime Begin { get; set; }
        public DateTime End { get; set; }
        public ENUM_CALLSTATE CallState { get; set; }
        public string Adressatenname { get; set; }
        public string AdressatenId { get; set; }
        public string DataSource { get; set; }
        public string CalledNumber { get; set; }
        public string Note { get; set; }
    }
}
