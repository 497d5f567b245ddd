// Stand-in for ZeroconfService.NetService (the .NET wrapper of the Bonjour/mDNS service publisher):
// the mDNS daemon is a host service and is not rebuilt here, so Publish and Stop only write one
// console line each naming the service. The TXT record is encoded for real, in the DNS-SD format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZeroconfService {
	public class NetService {
		string mType;
		string mName;
		int mPort;
		byte[] mTXTRecordData;

		public NetService(string domain, string type, string name, int port) {
			mType = type;
			mName = name;
			mPort = port;
		}

		public byte[] TXTRecordData {
			get { return mTXTRecordData; }
			set { mTXTRecordData = value; }
		}

		public void Publish() {
			// The record's strings, each one length byte and then "key=value".
			StringBuilder txt = new StringBuilder();
			for (int i = 0; mTXTRecordData != null && i < mTXTRecordData.Length; i += mTXTRecordData[i] + 1) {
				txt.Append(" ").Append(Encoding.UTF8.GetString(mTXTRecordData, i + 1, mTXTRecordData[i]));
			}
			Console.WriteLine("NetService: published \"{0}\" type {1} port {2} TXT{3}", mName, mType, mPort, txt);
		}

		public void Stop() {
			Console.WriteLine("NetService: stopped \"{0}\" type {1} port {2}", mName, mType, mPort);
		}

		/// <summary>
		/// Keys in sorted order; values are byte[] or string.
		/// </summary>
		public static byte[] DataFromTXTRecordDictionary(IDictionary dict) {
			List<string> keys = new List<string>();
			foreach (object key in dict.Keys) {
				keys.Add((string)key);
			}
			keys.Sort(StringComparer.Ordinal);
			MemoryStream record = new MemoryStream();
			foreach (string key in keys) {
				byte[] value = dict[key] as byte[] ?? Encoding.UTF8.GetBytes((string)dict[key]);
				byte[] entry = Encoding.ASCII.GetBytes(key + "=");
				record.WriteByte((byte)(entry.Length + value.Length));
				record.Write(entry, 0, entry.Length);
				record.Write(value, 0, value.Length);
			}
			return record.ToArray();
		}
	}
}
