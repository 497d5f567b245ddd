/*
 * Declares the callback shapes shared by the server code: one for a received packet, one for
 * server connection events, and a three-state connection health scale.
 */
using System.Net.Sockets;
using AirfoilServer.AirTunes.RTP;
using AirfoilServer.AirTunes.RTP.Audio;
using AirfoilServer.AirTunes.RTSP;
using AirfoilServer.ApplicationSupport;
using AirfoilServer.ApplicationSupport.PList;

namespace AirfoilServer.AirTunes {
	internal delegate void ReceivedPacket(object sender);
	internal delegate void ConnectionEventHandler(AFSServer server, AFSConnection connection);
	/// <summary>
	/// Health states in the order they appear: Healthy, Unhappy, Dead.
	/// </summary>
	internal enum AFSConnectionHealth { Healthy, Unhappy, Dead };
}
