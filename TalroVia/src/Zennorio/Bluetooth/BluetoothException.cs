/*
 * Exception that pairs a message with the exception that caused it.
 */
using System;

namespace Zennorio.Bluetooth
{
    class BluetoothException : Exception
    {
        public BluetoothException(string msg, Exception innerException) : base (msg, innerException)
        {

        }
    }
}
