/*
 * Resolves three synthetic keys (lantaria_hyresgast, lantaria_nyhyresgast, lantaria_hyrestid) by
 * combining other values in the map, and passes every other key to the base JobDataMap. GetValue
 * builds each synthetic value from the source keys, and Contains reports a synthetic key as
 * present only when all of its source keys are present. A change to a synthetic key's sources has
 * to be made in both methods.
 */
using System;

namespace Lantaria.Pod.PreProcessor.Norravik
{
	/// <summary>
	/// Job data map that derives tenant names and rental period from the inspection data.
	/// </summary>
	class NorravikBesiktningJobDataMap : JobDataMap
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public NorravikBesiktningJobDataMap() : base()
		{

		}
    public override string GetValue(string key1, string key2)
    {
      if (key1 == "lantaria_hyresgast")
      {
        // First and last name joined with one space; if a part is null, C# concatenation treats it
        // as empty, leaving a stray space.
        return GetValue("CSPerson_1_nuvhyresgast_Fornamn") + " " + GetValue("CSPerson_1_nuvhyresgast_Efternamn");
      }
      else if (key1 == "lantaria_nyhyresgast")
      {
        return GetValue("CSPerson_1_blivhyresgast_Fornamn") + " " + GetValue("CSPerson_1_blivhyresgast_Efternamn");
      }
      else if (key1 == "lantaria_hyrestid")
      {
        //2006-01-02
        string strKontraktsdag = GetValue("CSPerson_1_nuvhyresgast_info_Kontraktsdag");
        string strFlyttdag = GetValue("CSPerson_1_nuvhyresgast_info_Flyttdag");

        // A missing date gives an empty result rather than an exception.
        if (strKontraktsdag == null || strFlyttdag == null)
        {
          return "";
        }

        string[] strarKontraktsdagsDelar = strKontraktsdag.Split('-');
        
        // Only values that split into exactly three hyphen-separated parts are used; anything else
        // yields an empty string.
        if (strarKontraktsdagsDelar.Length != 3)
        {
          return "";
        }

        string[] strarFlyttdagsDelar = strFlyttdag.Split('-');

        if (strarFlyttdagsDelar.Length != 3)
        {
          return "";
        }

        // Inclusive month count: with Kontraktsdag 2006-01-02 and Flyttdag 2007-03-15, (2007-2)*12
        // = 12, plus 3-1+1 = 3, gives 15. The day parts are ignored, and a non-numeric year or
        // month makes Int16.Parse throw.
        int numMonths = 0;
        numMonths += (Int16.Parse(strarFlyttdagsDelar[0]) - Int16.Parse(strarKontraktsdagsDelar[0]))*12;
        numMonths += Int16.Parse(strarFlyttdagsDelar[1]) - Int16.Parse(strarKontraktsdagsDelar[1])+1;

        return numMonths.ToString();
      }
      
      return base.GetValue(key1, key2);
    }
    public override bool Contains(string key)
    {
      if (key == "lantaria_hyresgast")
      {
        // Both name parts must exist, although GetValue would still join a single part.
        return Contains("CSPerson_1_nuvhyresgast_Fornamn") && Contains("CSPerson_1_nuvhyresgast_Efternamn");
      }
      else if (key == "lantaria_nyhyresgast")
      {
        return Contains("CSPerson_1_blivhyresgast_Fornamn") && Contains("CSPerson_1_blivhyresgast_Efternamn");
      }
      else if (key == "lantaria_hyrestid")
      {
        //2006-01-02
        return Contains("CSPerson_1_nuvhyresgast_info_Kontraktsdag") && Contains("CSPerson_1_nuvhyresgast_info_Flyttdag");
      }
      return base.Contains(key);
    }

  }
}
