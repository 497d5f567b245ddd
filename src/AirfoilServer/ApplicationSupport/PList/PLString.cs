/*
 * Wraps one plist string value: ToString emits it as an XML string element with its text escaped,
 * while ElementName and ElementString expose the tag name and the raw text.
 */
using System;

namespace AirfoilServer.ApplicationSupport.PList
{
    public class PLString : PLElement
    {
        private string mString;

        public PLString() { }

        public PLString(string str)
        {
            mString = str;
        }

        public string String
        {
            get { return mString; }
            set { mString = value; }
        }

        public override string ToString()
        {
            return "<string>" + System.Security.SecurityElement.Escape(mString) + "</string>";
        }

        public string ElementName {
            get { return "string"; }
        }

        public string ElementString {
            get { return mString; }
        }
    }
}
