/*
 * Wraps one bool value as a plist element, written as a self-closing true or false tag with no
 * text content.
 */
using System;

namespace AirfoilServer.ApplicationSupport.PList
{
	public class PLBoolean : PLElement
	{
		private bool mBool;

		public PLBoolean()
		{
			mBool = false;
		}
		public PLBoolean( bool boolean )
		{
			mBool = boolean;
		}

		public bool Boolean {
			get { return mBool; }
			set { mBool = value; }
		}
		public override string ToString()
		{
			if( mBool == true )
				return "<true />";
			return "<false />";
		}
		/// <summary>
		/// The element name is the tag itself, matching what ToString writes.
		/// </summary>
		public string ElementName
		{
			get {
				if( mBool == false )
					return "false";
				return "true";
			}
		}
		public string ElementString
		{
			get { return null; }
		}
	}
}
