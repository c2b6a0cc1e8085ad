/*
 * Represents an address of NumberOfParts parts (four by default), each holding either a value or
 * the unlimited sign, and converts it from and to text joined by the separator sign. AddressPart
 * carries one part's value and its unlimited flag. The signs and the part count are static and
 * settable, so changing them alters parsing and printing for all instances afterwards.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace NPapgen.Evmetix.Common
{
    public class PageAddress
    {
        private static string UNLIMITED_SIGN = "*";
        private static string PART_SEPARATOR_SIGN = ".";
        private static int NUMBER_OF_PARTS = 4;

        private IList<AddressPart> _address;

        public IList<AddressPart> Address
        {
            get { return _address; }
            set { _address = value; }
        }
        public PageAddress()
        {
            _address = new List<AddressPart>(NUMBER_OF_PARTS);
            for (int i = 0; i < NUMBER_OF_PARTS; i++)
            {
                // With the default signs, this address prints as "*.*.*.*".
                _address.Add(new AddressPart(true));
            }
        }
        public PageAddress(string source)
        {
            _address = new List<AddressPart>(NUMBER_OF_PARTS);
            int curIndex = 0;
            int nextIndex = source.IndexOf(PART_SEPARATOR_SIGN);
            string part;
            AddressPart addressPart;

            for (int i = 0; i < NUMBER_OF_PARTS; i++)
            {
                // Each pass takes the text from curIndex up to the next separator or the string
                // end, so "1.*.3.4" yields "1", "*", "3" and "4". With fewer parts, curIndex
                // passes the end and IndexOf throws ArgumentOutOfRangeException. Text after the
                // last counted part is ignored.
                nextIndex = source.IndexOf(PART_SEPARATOR_SIGN, curIndex);
                if (nextIndex == -1) nextIndex = source.Length;
                part = source.Substring(curIndex, nextIndex - curIndex);
                if (part.Equals(UNLIMITED_SIGN))
                {
                    addressPart = new AddressPart(true);
                }
                else
                {
                    // Stores the raw substring, not a parsed number.
                    addressPart = new AddressPart(part);
                }
                _address.Add(addressPart);
                curIndex = (nextIndex+1);
            }
        }

        public static string UnlimitedSign
        {
            get { return UNLIMITED_SIGN; }
            set { UNLIMITED_SIGN = value; }
        }
        public static string PartSeparatorSign
        {
            get { return PART_SEPARATOR_SIGN; }
            set { PART_SEPARATOR_SIGN = value; }
        }
        public static int NumberOfParts
        {
            get { return NUMBER_OF_PARTS; }
            set { NUMBER_OF_PARTS = value; }
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < PageAddress.NumberOfParts; i++)
            {
                // Reads NumberOfParts entries, so the list must hold at least that many.
                sb.Append(_address[i].IsUnlimited ? PageAddress.UnlimitedSign : _address[i].Value.ToString());
                sb.Append(PageAddress.PartSeparatorSign);
            }
            // Drops the separator appended after the final part.
            sb.Remove(sb.Length - PageAddress.PartSeparatorSign.Length ,
                      PageAddress.PartSeparatorSign.Length);
            return sb.ToString();
        }
    }
    public struct AddressPart
    {
        private object _value;
        private bool _unlimited;

        public AddressPart(object value)
        {
            _value = value;
            _unlimited = false;
        }
        public AddressPart(bool unlimited)
        {
            // The bool argument is ignored: the part is always marked unlimited, with -1 as its
            // value.
            _value = -1;
            _unlimited = true;
        }
        public bool IsUnlimited
        {
            get { return _unlimited; }
            set { _unlimited = value; }
        }
        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
