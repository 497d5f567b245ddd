/*
 * Holds string keys mapped to plist elements and renders them as a dict element, each key tag
 * followed by its value's text. The SortedDictionary keeps keys in the default string sort order,
 * so output order does not depend on insertion order. As with the array type, the dictionary is
 * its own enumerator: GetEnumerator, Reset and MoveNext share one stored enumerator field and the
 * gotNext flag.
 */
using System;
using System.Collections.Generic;

namespace AirfoilServer.ApplicationSupport.PList
{
	public class PLDictionary : PLElement, IEnumerator<KeyValuePair<string, PLElement>>, IEnumerable<KeyValuePair<string, PLElement>>
	{
		private bool gotNext;
		private SortedDictionary<string, PLElement> mDictionary;

		public PLDictionary()
		{
			mDictionary = new SortedDictionary<string, PLElement>();
		}
		public void Add( string key, PLElement element )
		{
			// A duplicate key throws rather than replacing the existing value.
			mDictionary.Add( key, element );
		}
		public PLElement this[string key] {
			// A missing key throws KeyNotFoundException.
			get { return mDictionary[ key ]; }
		}
		public override string ToString()
		{
			string returnString = String.Empty;

			foreach( KeyValuePair<string,PLElement> kvPair in mDictionary ) {
				// The key text is escaped for XML.
				returnString = returnString + "<key>" + System.Security.SecurityElement.Escape( kvPair.Key ) + "</key>";
				returnString += Environment.NewLine;
				returnString += kvPair.Value.ToString();
				returnString += Environment.NewLine;
			}
			returnString = "<dict>" + Environment.NewLine + Utilities.IndentAllLines( returnString ) + "</dict>";
			return returnString;
		}

		#region PLElement Members
		public string ElementName
		{
			get { return "dict"; }
		}
		public string ElementString {
			get { return null; }
		}
		#endregion

		#region IEnumerable Members
		IEnumerator<KeyValuePair<string, PLElement>> mDictionaryEnumerator;
		public IEnumerator<KeyValuePair<string,PLElement>> GetEnumerator()
		{
			mDictionaryEnumerator = mDictionary.GetEnumerator();
			Reset();
			return this;
		}
		#endregion

		#region IEnumerable Members
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion

		#region IEnumerator Members
		public void Reset()
		{
			gotNext = false;
			mDictionaryEnumerator.Reset();
		}
		public bool MoveNext()
		{
			// The first call after Reset records that the walk has begun and reports whether a
			// first pair exists, so an empty dictionary returns false at once. Later calls simply
			// forward to the stored enumerator.
			if( gotNext == false ) {
				bool didMove = mDictionaryEnumerator.MoveNext();
				gotNext = true;
				if( didMove == false ) {
					return false;
				}
			} else {
				return mDictionaryEnumerator.MoveNext();
			}
			return true;
		}
		public KeyValuePair<string,PLElement> Current
		{
			get { return mDictionaryEnumerator.Current; }
		}
		#endregion
		#region IEnumerator Members

		object System.Collections.IEnumerator.Current {
			get { return  this.Current; }
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}
}
