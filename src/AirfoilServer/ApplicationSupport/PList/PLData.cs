/*
 * Wraps a byte array as a plist data element whose content is Base64 text.
 */
using System;

namespace AirfoilServer.ApplicationSupport.PList
{
	public class PLData : PLElement
	{
		private byte[] mData;

		public PLData()
		{
			mData = new byte[0];
		}
		public PLData( byte[] data )
		{
			mData = data;
		}

		public byte[] Data {
			get { return mData; }
			set { mData = value; }
		}
		public override string ToString()
		{
			// Line breaks go in every 76 characters. A null array makes the conversion throw,
			// while an empty one gives a data element with no content.
			string base64 = Convert.ToBase64String( mData, Base64FormattingOptions.InsertLineBreaks );
			return "<data>" + Environment.NewLine + base64 + "</data>";
		}
		public string ElementName
		{
			get { return "data"; }
		}
		public string ElementString
		{
			get { return Convert.ToBase64String( mData, Base64FormattingOptions.InsertLineBreaks ); }
		}
	}
}
