/*
 * Holds what the discover loop learned from a peer request, for OnDeviceDiscovered handlers and
 * AcceptDiscoveredDevice: an endpoint, the device name and the request id.
 */
using System.Net;

namespace MelroLix
{
    /// <summary>
    /// Contains device information
    /// </summary>
    public class DiscoveredDevice
    {
        /// <summary>
        /// Device endpoint
        /// </summary>
        public IPEndPoint EndPoint;
        /// <summary>
        /// Device name
        /// </summary>
        public string DeviceName;
        /// <summary>
        /// Request ID for reply
        /// </summary>
        public int RequestID;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="endPoint">Device endpoint</param>
        /// <param name="deviceName">Device name</param>
        /// <param name="requestId">Request ID for reply</param>
        public DiscoveredDevice(IPEndPoint endPoint, string deviceName, int requestId)
        {
            // Stored as given; DeviceManager builds the endpoint from the datagram's source
            // address and its own discover port.
            EndPoint = endPoint;
            DeviceName = deviceName;
            RequestID = requestId;
        }
    }
}
