/*
 * Derives display values for an E4/E5 XML structure from numbered keys (for example Estate_3,
 * counter_3), and passes unmatched keys to the base JobDataMap. GetValue runs under lock(this) and
 * keeps state between calls in lastEstate, lastAddressName and printDateNextTime. Because of that
 * state, its results depend on call order: a repeated address or estate comes back empty, and
 * "Datum:" is returned only once after each new address. Contains takes no lock and checks only
 * one source key per derived key.
 */
using System;

namespace Lantaria.Pod.PreProcessor.Norravik
{
  /// <summary>
  /// Class for handling E4/E5:an XML structure
  /// </summary>
  class NorravikE4JobDataMap : JobDataMap
  {
    /// <summary>
    /// Last estate text returned, used to blank consecutive repeats.
    /// </summary>
    string lastEstate;
    /// <summary>
    /// Last address name returned; the Estate_ and AddressName_ branches both compare against it.
    /// </summary>
    string lastAddressName;
    /// <summary>
    /// Starts true, so the first Datum_ key yields the label.
    /// </summary>
    bool printDateNextTime = true;
    /// <summary>
    /// Constructor
    /// </summary>
    public NorravikE4JobDataMap() : base()
    {
      // Init
      lastEstate = "";
      lastAddressName = "";
    }
    public override string GetValue(string key1, string key2)
    {
      lock (this)
      {
        if (key1 == "print_date")
        {
          return DateTime.Now.ToString("yyyy-MM-dd");
        }
        else if (key1 == "Page")
        {
          // Always reads PageNumber_1, whatever page is being rendered.
          return "Sida " + GetValue("PageNumber_1");
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^CounterID_(\d+)$").Success)
        {
          // Takes the numeric suffix, e.g. "CounterID_7" gives "7", then
          // "SysNumber_7:CounterType_7" values.
          string numId = key1.Substring("CounterID_".Length);

          return GetValue("SysNumber_" + numId) + ":" + GetValue("CounterType_" + numId);
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^Datum_(\d+)$").Success)
        {
          // The label is returned once; later Datum_ keys return "" until a new address resets the
          // flag.
          if (printDateNextTime)
          {
            printDateNextTime = false;
            return "Datum:";
          }
          else
          {
            return "";
          }
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^AddressName_(\d+)$").Success)
        {
          // Reads the stored value for this same key through the one-argument GetValue.
          string value = GetValue(key1);
          if (value == lastAddressName)
          {
            return "";
          }
          lastAddressName = value;
          // A new address re-arms the "Datum:" label for the next Datum_ key.
          printDateNextTime = true;

          return value;

        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^LastReading_(\d+)$").Success)
        {
          string strValue = "";
          // Keeps the part before the comma plus at most two digits after it: "123,4567" gives
          // "123,45", "5,3" stays "5,3", "12" stays "12".
          string[] strarValues = GetValue(key1).Split(',');
          strValue += strarValues[0];
          if (strarValues.Length > 1)
          {
            strValue += "," + strarValues[1].Substring(0, Math.Min(strarValues[1].Length, 2));
          }

          return strValue;
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^Estate_(\d+)$").Success)
        {
          string numId = key1.Substring("Estate_".Length);

          string newEstate = GetValue("EstateName_" + numId) + GetValue("EstateComment1_" + numId);

          // The estate is returned even if unchanged when this row's address differs from the last
          // one. The check depends on whether AddressName_ with the same suffix was resolved
          // first, since that updates lastAddressName.
          if (Contains("AddressName_" + numId) && GetValue("AddressName_" + numId) != lastAddressName)
          {
            lastEstate = newEstate;
            return newEstate;
          }

          if (newEstate == lastEstate)
          {
            return "";
          }

          lastEstate = newEstate;

          return newEstate;
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^counter_(\d+)$").Success)
        {
          string numId = key1.Substring("counter_".Length);

          // Produces "order: name number comment" from four keys sharing the suffix.
          return GetValue("CounterGroupOrder_" + numId) + ": " + GetValue("CounterName_" + numId) + " " + GetValue("CounterNumber_" + numId) + " " + GetValue("CounterComment_" + numId);
        }
        else if (System.Text.RegularExpressions.Regex.Match(key1, @"^ConsumptionPoint_(\d+)$").Success)
        {
          string numId = key1.Substring("ConsumptionPoint_".Length);
          // Produces "TypeName(UnitName) Name/Number".
          return GetValue("ConsumptionPointTypeName_" + numId) + "(" + GetValue("ConsumptionPointTypeUnitName_" + numId) + ") " + GetValue("ConsumptionPointName_" + numId) + "/" + GetValue("ConsumptionPointNumber_" + numId);
        }

        return base.GetValue(key1, key2);
      }
    }
    public override bool Contains(string key)
    {
      if (key == "print_date")
      {
        return true;
      }
      else if (key == "Page")
      {
        return Contains("PageNumber_1");
      }
      else if (System.Text.RegularExpressions.Regex.Match(key, @"^Datum_(\d+)$").Success)
      {
        // Always true, because GetValue returns either the label or an empty string here.
        return true;
      }
      else if (System.Text.RegularExpressions.Regex.Match(key, @"^CounterID_(\d+)$").Success)
      {
        string numId = key.Substring("CounterID_".Length);
        // Only SysNumber_ is checked; CounterType_ is read by GetValue without being checked.
        return Contains("SysNumber_" + numId);
      }
      else if (System.Text.RegularExpressions.Regex.Match(key, @"^Estate_(\d+)$").Success)
      {
        string numId = key.Substring("Estate_".Length);
        return Contains("EstateName_" + numId);
      }
      else if (System.Text.RegularExpressions.Regex.Match(key, @"^counter_(\d+)$").Success)
      {
        string numId = key.Substring("counter_".Length);
        return Contains("CounterGroupOrder_" + numId);
      }
      else if (System.Text.RegularExpressions.Regex.Match(key, @"^ConsumptionPoint_(\d+)$").Success)
      {
        string numId = key.Substring("ConsumptionPoint_".Length);
        return Contains("ConsumptionPointTypeName_" + numId);
      }

      // AddressName_ and LastReading_ keys are not special here and rely on the base lookup.
      return base.Contains(key);
    }
  }
}
