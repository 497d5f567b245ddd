/*
 * Holds an ordered list of plist elements and renders it as an array element around each child's
 * own text. The array acts as its own enumerator: GetEnumerator stores a fresh list enumerator in
 * a field and returns the array itself, so MoveNext, Current and Reset all work through that one
 * shared field.
 */
using System;
using System.Collections.Generic;

namespace AirfoilServer.ApplicationSupport.PList
{
	public class PLArray : PLElement, IEnumerator<PLElement>, IEnumerable<PLElement>
	{
		private List<PLElement> mList;

		public PLArray()
		{
			mList = new List<PLElement>();
		}
		public void Add( PLElement element )
		{
			mList.Add( element );
		}
		public PLElement this[int key] {
			get { return mList[ key ]; }
		}
		public override string ToString()
		{
			string returnString = String.Empty;

			foreach( PLElement element in mList ) {
				returnString += element.ToString();
				returnString += Environment.NewLine;
			}
			// Each child's text is followed by a newline before the block goes through
			// Utilities.IndentAllLines, so the closing tag starts a new line. An empty list still
			// gives both tags.
			returnString = "<array>" + Environment.NewLine + Utilities.IndentAllLines( returnString ) + "</array>";
			return returnString;
		}

		#region PLElement Members
		public string ElementName
		{
			get { return "array"; }
		}
		public string ElementString {
			get { return null; }
		}
		#endregion

		#region IEnumerable<PLElement> Members
		IEnumerator<PLElement> mListEnumerator;
		public IEnumerator<PLElement> GetEnumerator()
		{
			mListEnumerator = mList.GetEnumerator();
			Reset();
			return this;
		}
		#endregion

		#region IEnumerable Members
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion

		#region IEnumerator Members
		public void Reset()
		{
			mListEnumerator.Reset();
		}
		public bool MoveNext()
		{
			return mListEnumerator.MoveNext();
		}
		public PLElement Current
		{
		#region IEnumerator<PLElement> Members
			get { return mListEnumerator.Current; }
		}
		#endregion

		#region IEnumerator Members

		object System.Collections.IEnumerator.Current {
			get { return Current; }
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}
		#endregion
		#endregion
	}
}
