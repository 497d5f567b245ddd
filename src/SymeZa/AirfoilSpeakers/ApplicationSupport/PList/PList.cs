/*
 * Defines plist value elements for strings, numbers and dates, plus a helper that indents
 * multi-line text. Each element renders its full XML plist tag through ToString and reports a bare
 * tag name and text value through ElementName and ElementString. A number keeps both an integer
 * field and a real field, and a type tag chooses which one is rendered. Whichever constructor or
 * setter ran last sets that tag. Dates are always rendered in UTC.
 */
namespace SymeZa.AirfoilSpeakers.ApplicationSupport.PList
{
    using System;
    using AirfoilServer.ApplicationSupport.PList;

    #region Utility Class
    public class Utilities
    {
        /// <summary>
        /// Builds the string by repeated concatenation; a count of zero or less gives an empty
        /// string.
        /// </summary>
        private static string GetSpaces(int chars)
        {
            string retVal = String.Empty;
            for (int i = 0; i < chars; i++)
                retVal += " ";
            return retVal;
        }

        public static string IndentAllLines(string lines)
        {
            return Utilities.IndentAllLines(lines, 4);
        }

        /// <summary>
        /// Indents the first line and every line that follows an Environment.NewLine. For example,
        /// "a\r\nb\r\n" with 2 becomes "  a\r\n  b\r\n  " before the trim, and "  a\r\n  b\r\n"
        /// after it.
        /// </summary>
        public static string IndentAllLines(string lines, int chars)
        {
            string temp = Utilities.GetSpaces(chars);
            temp += lines.Replace(System.Environment.NewLine, System.Environment.NewLine + Utilities.GetSpaces(chars));
            // Trimming removes the spaces left after a final newline, but it also removes any
            // trailing spaces the last line already had.
            return temp.TrimEnd(new char[] { ' ' });
        }
    }
    #endregion

    #region String
    public class PLString : PLElement
    {
        #region Members
        private string mString;
        #endregion // Members

        #region Methods

        public PLString()
            : base()
        {
        }

        public PLString(string str)
        {
            mString = str;
        }

        #endregion // Methods

        #region Get/Set Properties

        public string String
        {
            get
            {
                return mString;
            }
            set
            {
                mString = value;
            }
        }

        #endregion // Get/Set Properties

        #region Overrides
        public override string ToString()
        {
            // Escape replaces XML special characters such as < and & with entities, so the text
            // cannot break the surrounding tag.
            return "<string>" + System.Security.SecurityElement.Escape(mString) + "</string>";
        }
        #endregion // Overrides

        #region IElement Members

        public string ElementName
        {
            get { return "string"; }
        }
 
        public string ElementString
        {
            // Returns the raw text without the XML escaping that ToString applies.
            get { return this.mString; }
        }

        #endregion
    }
    #endregion // String

    #region Number
    public class PLNumber : PLElement
    {
        #region Members
        private long mNumberInteger;
        private double mNumberReal;
        public enum PLNumberType
        {
            PLNumberIntegerType,
            PLNumberRealType
        }
        /// <summary>
        /// Chooses which of the two value fields ToString, ElementName and ElementString read; the
        /// other field is ignored even if it holds a value.
        /// </summary>
        private PLNumberType mNumberType;
        #endregion // Members

        #region Methods

        public PLNumber()
            : base()
        {
            mNumberType = PLNumberType.PLNumberIntegerType;
            mNumberInteger = 0;
        }

        public PLNumber(long number)
        {
            mNumberType = PLNumberType.PLNumberIntegerType;
            mNumberInteger = number;
        }

        public PLNumber(double number)
        {
            mNumberType = PLNumberType.PLNumberRealType;
            mNumberReal = number;
        }

        #endregion // Methods

        #region Get/Set Properties

        public PLNumberType Type
        {
            get { return mNumberType; }
        }

        public long Integer
        {
            get
            {
                return mNumberInteger;
            }
            set
            {
                // Switching the type keeps the previous real value in mNumberReal, but it is no
                // longer rendered unless Real is set again.
                mNumberType = PLNumberType.PLNumberIntegerType;
                mNumberInteger = value;
            }
        }

        public double Real
        {
            get
            {
                return mNumberReal;
            }
            set
            {
                mNumberType = PLNumberType.PLNumberRealType;
                mNumberReal = value;
            }
        }

        #endregion // Get/Set Properties

        #region Overrides
        public override string ToString()
        {
            // The invariant culture keeps the decimal separator a period whatever the machine
            // locale, so 1.5 is never written as "1,5".
            if (mNumberType == PLNumberType.PLNumberRealType)
                return "<real>" + mNumberReal.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</real>";
            else
                return "<integer>" + mNumberInteger.ToString() + "</integer>";
        }
        #endregion // Overrides


        #region IElement Members

        public string ElementName
        {
            get
            {
                if (mNumberType == PLNumberType.PLNumberRealType)
                    return "real";
                else
                    return "integer"; 
            }
        }

        public string ElementString
        {
            get
            {
                if (mNumberType == PLNumberType.PLNumberRealType)
                    return this.mNumberReal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else
                    return this.mNumberInteger.ToString();
            }
        }

        #endregion
    }
    #endregion // Number

	#region Date
	public class PLDate : PLElement
	{
		#region Members
		private DateTime mDate;
		#endregion // Members

		#region Methods

		public PLDate()
			: base()
		{
			// With no date given, the element takes the current local time.
			mDate = DateTime.Now;
		}

		public PLDate(DateTime date)
		{
			mDate = date;
		}

		#endregion // Methods

		#region Get/Set Properties

		public DateTime Date
		{
			get
			{
				return mDate;

			}
			set
			{
				mDate = value;
			}
		}

		
		#endregion // Get/Set Properties

		#region Overrides
		public override string ToString()
		{
			// Converts to UTC and uses the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, which drops
			// fractional seconds, then appends Z. A value whose Kind is Unspecified is treated as
			// local time during the conversion.
			return "<date>" + mDate.ToUniversalTime().ToString("s") + "Z</date>";
		}
		#endregion // Overrides

		#region IElement Members

		public string ElementName
		{
			get { return "date"; }
		}
 
		public string ElementString
		{
			// Uses the same UTC formatting as ToString, without the date tags.
			get { return this.mDate.ToUniversalTime().ToString("s") + "Z"; }
		}

		#endregion
	}
	#endregion // Date
}
