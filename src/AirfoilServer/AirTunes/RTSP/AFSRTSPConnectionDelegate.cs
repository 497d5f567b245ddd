/*
 * Contract the RTSP connection calls back into for port exchange, parameters, samples per packet,
 * client name and flush requests.
 */
namespace AirfoilServer.AirTunes.RTSP {
	interface AFSRTSPConnectionDelegate {
		/// <summary>
		/// Reports the three local ports through out parameters; the bool result gives success.
		/// </summary>
		bool GetLocalPorts(out int serverPort, out int controlPort, out int timingPort);
		bool SetRemotePorts(int controlPort, int timingPort);
		void SetParameter(string parameter, string value);
		void SetSamplesPerPacket(uint samplesPerPacket);
		void SetClientComputerName(string name);
		void RTSPRequestFlush();
	}
}
