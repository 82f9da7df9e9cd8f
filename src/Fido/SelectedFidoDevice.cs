/*
 * Pairs a Fido2Net device description with whether that device has a PIN set.
 */
using Fido2Net;

namespace TelveTec.Fido
{
    public class SelectedFidoDevice
    {
        public FidoDeviceInfo FidoDeviceInfo { get; set; }
        public bool HasPin { get; set; }
    }
}
