/*
 * The configuration service classes implement the MEC rule interfaces explicitly; each method
 * forwards to the class's own Read or GetValueEx and casts the result to Rule or RuleValueList.
 */
namespace SelraNix.ML.CS
{
	// The configuration service is also the rule store MEC.ConfigurationServices.IRuleDb.
	public partial class ConfigurationService : MEC.ConfigurationServices.IRuleDb
	{
		MEC.ConfigurationServices.IRule MEC.ConfigurationServices.IRuleDb.Read(string path) { return (Rule)Read(path); }
	}

	public partial class Rule : MEC.ConfigurationServices.IRule
	{
		MEC.ConfigurationServices.IRuleValueList MEC.ConfigurationServices.IRule.GetValueEx(string name) { return (RuleValueList)GetValueEx(name); }
	}

	public partial class RuleValueList : MEC.ConfigurationServices.IRuleValueList
	{
	}
}
