/*
 * A COMException type that carries only a message.
 */
using System.Runtime.InteropServices;

namespace Datev
{
    public class TEL009Exception : COMException
    {
        public TEL009Exception(string message)
            :base(message)
        {
            
        }
    }
}
