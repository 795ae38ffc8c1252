using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Zennorio.Bluetooth
{
    public static class BluetoothRadio
    {
        /// <summary>
        /// True when the default Bluetooth adapter's radio is on; false when there is no adapter.
        /// </summary>
        public static bool GetDefaultRadio()
        {
            try
            {
                var adapter = BluetoothAdapter.GetDefaultAsync().GetAwaiter().GetResult();
                if (adapter == null)
                {
                    return false;
                }
                var radio = adapter.GetRadioAsync().GetAwaiter().GetResult();
                return radio != null && radio.State == RadioState.On;
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to read the Bluetooth radio state: " + ex.Message, ex);
            }
        }
    }
}
