/*
 * Decides whether a relative path found while scanning is excluded, using rules of three kinds:
 * folder name, relative path and glob. Backslashes are turned into "/" and outer slashes and
 * spaces are trimmed before comparing. Rules are checked in order, and the first one that matches
 * answers true. Blank patterns are dropped at construction.
 */
using System.Text.RegularExpressions;
using cyvoLio.Core.Models;

namespace cyvoLio.Core.Backup;

/// <summary>Teste si un chemin relatif (séparateur « / », insensible à la casse) doit être exclu.</summary>
public sealed class ExclusionMatcher
{
    private readonly List<Exclusion> _rules;

    public ExclusionMatcher(IEnumerable<Exclusion> rules) => _rules = rules.Where(r => !string.IsNullOrWhiteSpace(r.Pattern)).ToList();

    public bool HasRules => _rules.Count > 0;

    /// <summary>Vrai si le dossier lui-même (ou une de ses parties) est exclu → on ne descend pas dedans.</summary>
    public bool IsDirectoryExcluded(string relativeDirPath) => Matches(relativeDirPath, isDirectory: true);

    /// <summary>Vrai si le fichier est exclu.</summary>
    public bool IsFileExcluded(string relativeFilePath) => Matches(relativeFilePath, isDirectory: false);

    private bool Matches(string relativePath, bool isDirectory)
    {
        string path = Normalize(relativePath);
        // An empty path, such as the source root itself, is never excluded.
        if (path.Length == 0) return false;
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        foreach (var rule in _rules)
        {
            switch (rule.MatchType)
            {
                case ExclusionMatchType.FolderName:
                {
                    string name = rule.Pattern.Trim().Trim('/', '\\');
                    // Pour un fichier, on ne regarde que les dossiers parents.
                    int upper = isDirectory ? segments.Length : segments.Length - 1;
                    for (int i = 0; i < upper; i++)
                        if (string.Equals(segments[i], name, StringComparison.OrdinalIgnoreCase)) return true;
                    break;
                }
                case ExclusionMatchType.RelativePath:
                {
                    string target = Normalize(rule.Pattern);
                    // The rule must match the whole path or a prefix followed by "/", so "docs"
                    // matches "docs/a" but not "docs2".
                    if (target.Length > 0 && (path.Equals(target, StringComparison.OrdinalIgnoreCase) ||
                                              path.StartsWith(target + "/", StringComparison.OrdinalIgnoreCase)))
                        return true;
                    break;
                }
                case ExclusionMatchType.Glob:
                    if (GlobIsMatch(rule.Pattern, path)) return true;
                    break;
            }
        }
        return false;
    }

    private static string Normalize(string p) => p.Replace('\\', '/').Trim().Trim('/');

    private static bool GlobIsMatch(string glob, string path)
    {
        // The pattern is anchored to the whole path, and "*" does not cross "/". So "*.tmp"
        // matches "a.tmp" but not "sub/a.tmp".
        string pattern = "^" + GlobToRegex(Normalize(glob)) + "$";
        return Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>« * » ne traverse pas les « / », « ** » oui, « ? » un caractère hors « / ».</summary>
    private static string GlobToRegex(string glob)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < glob.Length; i++)
        {
            char c = glob[i];
            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        i++;
                        // "**/" stands for whole folders: "**/a.txt" matches "x/a.txt", not "xa.txt".
                        if (i + 1 < glob.Length && glob[i + 1] == '/') { sb.Append("(?:.*/)?"); i++; }
                        else sb.Append(".*");
                    }
                    else
                    {
                        sb.Append("[^/]*");
                    }
                    break;
                case '?':
                    sb.Append("[^/]");
                    break;
                default:
                    // Other characters are escaped, so "." matches only a literal dot.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        return sb.ToString();
    }
}
