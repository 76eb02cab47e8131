// Stand-in for the exceptions of the PCSC package, which the package registry does not serve.
using System;

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(SCardError error) : base("The smart card service answered " + error)
        {
        }
    }

    public class RemovedCardException : PCSCException
    {
        public RemovedCardException(SCardError error) : base(error)
        {
        }
    }
}
