using System;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
    [ComVisible(true)]
    [Guid("07D9C248-422B-4B12-949E-A153F034590F")]
    public enum EventCodeEnum
    {
        /// <summary>
        /// Returned for library event codes without a mapping in ConvertToEventCodeEnum.
        /// </summary>
        None = 0, // Should not be exposed to external interface
        StreamConnected = 1,                    // Physical connection has been established with the platform.
        StreamDisconnected = 2,                 // Physical connection has been lost with the platform.
        SessionAuthenticationSuccess = 3,       // Application was authenticated with the platform.
        SessionAuthenticationFailed = 4,        // Application authentication failed, check your app_key. User Intervention and review are probably required.
        StreamAuthenticationSuccess = 5,        // The consumer session is authorized to access the data.
        StreamAuthenticationFailed = 6,         // The consumer is NOT authorized to access the ADS. ADS only allows consumers with direct access to its resources.
        StreamDiscoveryFailed = 7               // It was not possible to connect to any of the hosts provided.
    }
}
