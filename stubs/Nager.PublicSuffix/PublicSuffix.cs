// Stand-in for the Nager.PublicSuffix package (not served here): the members the program calls.
// It applies the Public Suffix List rules: the longest matching rule wins, "*." matches any one
// label, a "!" exception rule wins over all others and makes its own name registrable, and a name
// that no rule matches is not recognized: it has no registrable domain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nager.PublicSuffix.DomainNormalizers;
using Nager.PublicSuffix.Models;
using Nager.PublicSuffix.RuleProviders;

namespace Nager.PublicSuffix
{
    public class DomainParser
    {
        private readonly BaseRuleProvider ruleProvider;
        private readonly UriDomainNormalizer domainNormalizer;

        public DomainParser(BaseRuleProvider ruleProvider, UriDomainNormalizer domainNormalizer)
        {
            this.ruleProvider = ruleProvider;
            this.domainNormalizer = domainNormalizer;
        }

        /// <summary>
        /// Null for a name with an empty label; RegistrableDomain is null when the name is itself
        /// a public suffix or no rule matches it.
        /// </summary>
        public DomainInfo Parse(string domain)
        {
            string[] labels = domainNormalizer.Normalize(domain).Split('.');
            if (labels.Any(string.IsNullOrEmpty))
            {
                return null;
            }

            int suffixLength = labels.Length;
            for (int i = labels.Length - 1; i >= 0; i--)
            {
                string name = string.Join(".", labels.Skip(i));
                string wildcard = string.Join(".", new[] { "*" }.Concat(labels.Skip(i + 1)));
                if (ruleProvider.Rules.Contains("!" + name))
                {
                    suffixLength = labels.Length - i - 1;
                    break;
                }
                if (ruleProvider.Rules.Contains(name) || ruleProvider.Rules.Contains(wildcard))
                {
                    suffixLength = labels.Length - i;
                }
            }

            return new DomainInfo
            {
                RegistrableDomain = labels.Length > suffixLength ? string.Join(".", labels.Skip(labels.Length - suffixLength - 1)) : null
            };
        }
    }
}

namespace Nager.PublicSuffix.Models
{
    public class DomainInfo
    {
        public string RegistrableDomain { get; set; }
    }

    /// <summary>All keeps the rules of both the ICANN and the private section.</summary>
    public enum TldRuleDivisionFilter
    {
        All
    }

    /// <summary>A rule as written in the list, with its "*." or "!" kept in Name.</summary>
    public class TldRule
    {
        public string Name { get; set; }
    }
}

namespace Nager.PublicSuffix.RuleParsers
{
    public class TldRuleParser
    {
        public TldRuleParser(TldRuleDivisionFilter filter)
        {
        }

        /// <summary>
        /// One rule per line, up to the first blank; "//" lines are comments, among them the
        /// markers of the ICANN and private sections.
        /// </summary>
        public IEnumerable<TldRule> ParseRules(string content)
        {
            var rules = new List<TldRule>();
            foreach (string rawLine in content.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length > 0 && !line.StartsWith("//"))
                {
                    rules.Add(new TldRule { Name = line.Split(' ', '\t')[0].ToLowerInvariant() });
                }
            }
            return rules;
        }
    }
}

namespace Nager.PublicSuffix.RuleProviders
{
    public abstract class BaseRuleProvider
    {
        /// <summary>The rule names, "*." and "!" included.</summary>
        internal HashSet<string> Rules { get; private set; } = new HashSet<string>();

        public abstract Task<bool> BuildAsync(bool ignoreCache, CancellationToken cancellationToken);

        protected void CreateDomainDataStructure(IEnumerable<TldRule> rules)
        {
            Rules = new HashSet<string>(rules.Select(rule => rule.Name));
        }
    }
}

namespace Nager.PublicSuffix.DomainNormalizers
{
    public class UriDomainNormalizer
    {
        /// <summary>The host of a URL, or the name itself, in lower case.</summary>
        public string Normalize(string domain)
        {
            string host = domain.Contains("://") ? new Uri(domain).Host : domain;
            return host.ToLowerInvariant();
        }
    }
}
