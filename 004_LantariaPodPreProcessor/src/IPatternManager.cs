/*
 * Declares two pattern-manager calls, allocation and license fetch, each returning a
 * PatternManagerResponse.
 */
namespace Lantaria.Pod.PreProcessor
{
	internal interface IPatternManager
	{
		PatternManagerResponse AllocatePattern(string appName, string[] labels ,string host,int copies,int pages,int appVersion);
		PatternManagerResponse FetchLicense(string appName, string pattern, string host);
	}
}
