/*
 * Data holder for one SaaS rule package: ISSelected holds the user's choice, and
 * RuleSelectionWindow shows packages with Rule_Black == 1 as always checked and not editable.
 */
namespace CyleNor.Config
{
    /// <summary>SaaS 规则包（rules/{id}）。</summary>
    public class SaaSRulePackage
    {
        public int Visible { get; set; }
        public string Rule_ID { get; set; }
        public string Rule_Name { get; set; }
        public string Category_Name { get; set; }
        public string Rule_Dns { get; set; }
        /// <summary>1 = 黑名单规则包，始终选中</summary>
        public int Rule_Black { get; set; }
        public string Rule_Image { get; set; }
        public string CIDR_Content { get; set; }
        public string Domain_Content { get; set; }
        public bool ISSelected { get; set; }
    }
}
