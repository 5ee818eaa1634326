/*
 * Normalizes German-language street addresses into one canonical spelling. NormalizeAddress drops
 * everything after a comma, splits off the number with Utils.SplitAddress and passes the street
 * part to NormalizeStreetName. That method lower-cases the name, expands abbreviations and splits
 * it into words at separators and before street-type suffixes. It then fixes casing and known word
 * pairs, and uses the word sets and the geographic-derivative test to choose how the type is
 * attached: glued to the word before it, separated by a space, or the whole name joined with
 * hyphens. The static sets are read-only lookup tables shared by all calls.
 */
using System.Text.RegularExpressions;

namespace Elwig.Helpers;

public static partial class Normalizer
{
    /// <summary>
    /// Split points are either runs of whitespace or hyphens, which are removed, or the empty
    /// position just before a street-type suffix ending at a word boundary, so "kirchengasse"
    /// splits into "kirchen" and "gasse". The optional "bundes" lets a match start before "bundes",
    /// so "bundesstraße" is split both before "bundes" and before "straße".
    /// </summary>
    [GeneratedRegex("(?=(?:(?:bundes)?straße|gasse|weg|platz|allee|ring|zeile?|steig|hof|markt|kai|ufer|brücke|tor|stiege|promenade|gang|siedlung)\\b)|[\\s-]+", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture)]
    private static partial Regex GeneratedStreetNameWordsRegex();

    private static readonly Regex StreetNameWordsRegex = GeneratedStreetNameWordsRegex();

    /// <summary>
    /// Capitalized forms of the suffixes the regex splits off. A suffix that the regex splits but
    /// that is missing here is treated as an ordinary word.
    /// </summary>
    private static readonly HashSet<string> StreetTypes = [
        "Straße", "Gasse", "Weg", "Platz", "Allee", "Ring", "Zeile", "Zeil", "Steig", "Hof", "Markt", "Kai", "Ufer", "Brücke", "Tor", "Stiege", "Promenade", "Gang", "Siedlung",
    ];

    /// <summary>
    /// Articles and prepositions keep their lower case during capitalization. As the word before
    /// the type, they stop the type from being glued to it.
    /// </summary>
    private static readonly HashSet<string> StreetArticles = [
        "der", "die", "das", "des", "dem", "den",
    ];

    private static readonly HashSet<string> StreetPrepositions = [
        "an", "am", "auf", "aus", "bei", "beim", "hinter", "hinterm", "in", "im", "ins", "nach", "neben", "über", "unter", "von", "vom", "van", "vor", "zu", "zum", "zur", "zwischen", "durch", "mit",
    ];

    /// <summary>
    /// As the first word, a number word forces the all-hyphen form.
    /// </summary>
    private static readonly HashSet<string> StreetNumbers = [
        "Zwei", "Drei", "Vier", "Fünf", "Sechs", "Sieben",
    ];

    /// <summary>
    /// Compared in lower case against the word before the type, so "Lange Gasse" keeps its space
    /// instead of becoming "Langegasse".
    /// </summary>
    private static readonly HashSet<string> StreetAdjectives = [
        "alter", "alte", "alten", "altem", "altes", "äußere", "äußere", "äußeren", "äußerem", "äußeres", "dritter", "dritte", "dritten", "drittem", "drittes", "erster", "erste", "ersten", "erstem", "erstes", "großer", "große", "großen", "großem", "großes", "hoher", "hohe", "hohen", "hohem", "hohes", "innerer", "innere", "inneren", "innerem", "inneres", "kleiner", "kleine", "kleinen", "kleinem", "kleines", "kurzer", "kurze", "kurzen", "kurzem", "kurzes", "langer", "lange", "langen", "langem", "langes", "linker", "linke", "linken", "linkem", "linkes", "mittlerer", "mittlere", "mittleren", "mittlerem", "mittleres", "neuer", "neue", "neuen", "neuem", "neues", "oberer", "obere", "oberen", "oberem", "oberes", "rechter", "rechte", "rechten", "rechtem", "rechtes", "schmaler", "schmale", "schmalen", "schmalem", "schmales", "schöner", "schöne", "schönen", "schönem", "schönes", "unterer", "untere", "unteren", "unterem", "unteres", "hinterer", "hintere", "hinteren", "hinterem", "hinteres", "vorderer", "vordere", "vorderen", "vorderem", "vorderes", "runder", "runde", "runden", "rundem", "rundes", "kalter", "kalte", "kalten", "kaltem", "kaltes",
    ];

    /// <summary>
    /// Words ending in "er" that count as names rather than place derivatives, so the type is glued
    /// on: "Habsburger Gasse" becomes "Habsburgergasse".
    /// </summary>
    private static readonly HashSet<string> StreetLastNames = [
        "Habsburger", "Lothringer", "Leitzenberger", "Luyderer", "Preiner", "Radinger", "Seefelder", "Staribacher", "Gschmeidler",
        "Hannover", "Münster", "Salzgitter", "Speyer", "Trier",
    ];

    /// <summary>
    /// As the first word, a title marks a person's name and forces the hyphenated form.
    /// </summary>
    private static readonly HashSet<string> StreetPersonTitles = [
        "St.", "Familie", "Dr.", "DDr.", "Hofrat", "Baurat", "Kommerzialrat", "Dir.", "Ing.", "Prof.", "Mag.", "DI", "OSR", "Präsident", "Landeshauptmann", "LH",
        "Bürgermeister", "Bgm.", "Minister", "Kaiser", "Kaiserin", "König", "Königin", "Erzherzog", "Erzherzogin", "Herzog", "Fürst", "Graf", "Gräfin", "Markgraf",
        "Kronprinz", "Prinz", "Ritter", "Freiherr", "Lord", "Abt", "Bischof", "Propst", "Dechant", "Kardinal", "Monsignore", "Pfarrer", "Pater", "Prälat", "Oberst",
    ];

    /// <summary>
    /// A given name anywhere in the name forces hyphens: "Johann Strauß Gasse" becomes
    /// "Johann-Strauß-Gasse".
    /// </summary>
    private static readonly HashSet<string> StreetGivenNames = [
        "Adalbert", "Adam", "Adele", "Adelheid", "Adolf", "Adolph", "Adrian", "Albert", "Albrecht", "Alexander", "Alfons", "Alfred", "Alois", "Aloisia", "Andreas", "Andrea", "Andre",
        "Anna", "Anton", "Arnold", "Arthur", "August", "Augustin", "Augustine", "Agnes", "Angelika", "Ada", "Adelheid", "Anni", "Anita", "Barbara", "Beate", "Beatrix", "Benedikt",
        "Bernhard", "Berta", "Bertha", "Berthold", "Brüder", "Bruno", "Brigitte", "Camillo", "Carl", "Caspar", "Catharina", "Christian", "Christine", "Christof", "Christoph", "Clara",
        "Clemens", "Conrad", "Claus", "Camillo", "Claudia", "Daniel", "Dietmar", "Dietrich", "Edgar", "Edi", "Edith", "Edmund", "Egon", "Elsa", "Eduard", "Emmerich", "Erhard", "Erich",
        "Ernst", "Erwin", "Eugen", "Ewald", "Eberhard", "Elisabeth", "Emanuel", "Emerich", "Emil", "Emma", "Engelbert", "Elias", "Franz", "Ferdinand", "Friedrich", "Felix", "Florian",
        "Fritz", "Franziska", "Fred", "Georg", "Gregor", "Gustav", "Gabriel", "Gebrüder", "Gabriele", "Gerhard", "Gerhart", "Gertrude", "Gottfried", "Gottlieb", "Grete", "Günther",
        "Günter", "Hans", "Hanns", "Heinrich", "Heinz", "Helmut", "Helmuth", "Hermann", "Herta", "Herbert", "Hubert", "Harald", "Horst", "Helene", "Helga", "Hieronymus", "Hilde",
        "Hugo", "Isabelle", "Ignaz", "Ilse", "Ingeborg", "Isidor", "Josef", "Josefine", "Joseph", "Johann", "Johanna", "Johan", "Johannes", "Hannes", "Harry", "Jakob", "Jacob", "Jan",
        "Julian", "Julius", "Julia", "Jürgen", "Karl", "Kasimir", "Konrad", "Klemens", "Klara", "Katharina", "Kurt", "Kaspar", "Klaus", "Koloman", "Konstantin", "Killian",
        "Leopold", "Leo", "Lorenz", "Lothar", "Louise", "Ludmilla", "Ludwig", "Lukas", "Ladislaus", "Lambert", "Laurenz", "Liese", "Lise", "Lilly", "Lina", "Lothar", "Lotte",
        "Luise", "Leonhard", "Lotte", "Martha", "Maria", "Marie", "Michael", "Martin", "Max", "Maximilian", "Manuel", "Manuela", "Moritz", "Marianne", "Manfred", "Marc", "Mathias",
        "Matthias", "Matthäus", "Margarete", "Margarethe", "Nico", "Niko", "Niklas", "Niclas", "Nikolaus", "Norbert", "Otto", "Ottokar", "Oskar", "Olga", "Oswald", "Othmar",
        "Paul", "Pauline", "Patrick", "Pepi", "Peter", "Philipp", "Philip", "Petrus", "Robert", "Rudolf", "Richard", "Ruprecht", "Raffael", "Rolf", "Roman", "Rosa", "Rosalia", "Rupert", "Raimund",
        "Sigmund", "Siegfried", "Simon", "Stanislaus", "Stefan", "Stephan", "Sepp", "Samuel", "Sebastian", "Susi", "Theodor", "Thomas", "Theresia", "Thaddäus", "Theo", "Theophil", "Tina", "Titus", "Toni", "Trude",
        "Ullrich", "Ulrich", "Udo", "Viktor", "Vinzenz", "Victor", "Wolfgang", "Willibald", "Wilhelm", "Willhelm", "Wilhelmine", "Walter", "Walther", "Wenzel", "Werner", "Willi", "Zacharias",
    ];

    /// <summary>
    /// Canonical locality spellings, matched against a single Groß or Klein word with spaces and
    /// hyphens removed and case ignored.
    /// </summary>
    private static readonly HashSet<string> LocalityNames = [
        "Groß-Enzersdorf", "Groß Burgstall", "Klein Eberharts", "Klein-Engersdorf", "Groß-Enzersdorf", "Klein-Erlauf", "Groß Gerungs", "Klein Gundholz", "Klein-Harras",
        "Klein-Heinrichschlag", "Groß-Höbarten", "Klein-Jetzelsdorf", "Klein-Mariazell", "Groß Meinharts", "Klein-Meiseldorf", "Groß-Neusiedl", "Klein-Neusiedl",
        "Klein-Pöchlarn", "Groß-Radischen", "Klein-Radischen", "Groß Raßberg", "Klein Reinprechts", "Klein-Reinprechtsdorf", "Groß-Reipersdorf", "Klein-Ruprechts",
        "Groß-Schollach", "Klein-Schollach", "Groß-Schweinbarth", "Groß-Siegharts", "Klein-Siegharts", "Groß Sierning", "Klein-Ulrichschlag", "Klein Weinberg",
        "Klein Wetzles", "Klein-Wien",
    ];

    public static string NormalizeAddress(string address, string? locality = null)
    {
        // remove street number suffix
        var i = address.IndexOf(',');
        // "Hauptstraße 5, Stiege 2" keeps only "Hauptstraße 5".
        if (i >= 0) {
            address = address[..i];
        }

        var (street, number) = Utils.SplitAddress(address);
        // Trim drops the joining space when either part comes out empty.
        return $"{NormalizeStreetName(street, locality)} {number}".Trim();
    }

    public static string NormalizeStreetName(string name, string? locality = null)
    {
        // Everything below, including the replacements and set lookups, relies on this single
        // lower-case form.
        name = name.Trim().ToLowerInvariant();
        if (name == "") return "";
        // A bare "Nr." has no street, so the locality is used as the street name. Without a
        // locality, it is returned unchanged.
        if (name == "nr.") {
            if (locality == null) {
                return "Nr.";
            }
            name = locality.Trim().ToLowerInvariant();
        }

        // Expanded given names get a trailing space so they separate from a directly following
        // word: "jos.strauß" becomes "josef strauß". This must run before the dot-spacing step
        // below, which would otherwise split the abbreviation from its dot.
        name = name
            .Replace("hautp", "haupt")
            .Replace("leop.", "leopold ")
            .Replace("ferd.", "ferdinand ")
            .Replace("gottfr.", "gottfried ")
            .Replace("heinr.", "heinrich")
            .Replace("joh.", "johann ")
            .Replace("jos.", "josef ")
            .Replace("msgr.", "monsignore ")
            .Replace("pf.", "pfarrer ")
            .Replace("präs.", "präsident ");
        // "str." is expanded before the final step that puts a space after every remaining dot, so
        // "dr.karl" becomes the two words "dr." and "karl". "sankt" is turned into "st." so the
        // later "St." checks catch it.
        name = name
            .Replace("str.", "straße")
            .Replace("strasse", "straße")
            .Replace("bruecke", "brücke")
            .Replace("pl.", "platz")
            .Replace("gr.", "groß")
            .Replace("kl.", "klein")
            .Replace("sankt-", "st.")
            .Replace("sankt ", "st.")
            .Replace("wr.", "wiener ")
            .Replace(".", ". ");

        // Empty pieces are dropped; Regex.Split yields one when a split point sits at position 0,
        // as in "platz der republik". Only the first letter is raised, and the rest stays lower
        // case from the first step. Then "Ddr.", "Lh" and "Osr" get their fixed casing.
        var words = StreetNameWordsRegex
            .Split(name)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => StreetArticles.Contains(w) || StreetPrepositions.Contains(w) ? w : w[..1].ToUpper() + w[1..])
            .Select(w => w == "Ddr." ? "DDr." : w == "Lh" || w == "Osr" ? w.ToUpper() : w)
            .ToList();
        // A name made only of separators leaves no words after the split.
        if (words.Count == 0) return "";
        // Only the first word is treated as the title, because the capitalization step turned "di"
        // into "Di".
        if (words[0] == "Di") {
            words[0] = "DI";
        }

        // Pipes mark word boundaries so each pattern matches whole words only. Several
        // replacements produce a single entry that contains a space, such as "Wiener Neustadt".
        // Later checks treat such an entry as one word.
        var s = "|" + string.Join('|', words) + "|";
        s = s
            .Replace("|Dipl.|Ing.|", "|DI|")
            .Replace("|Dipl|Ing.|", "|DI|")
            .Replace("|Kaiser|Ebersdorf|", "|Kaiser-Ebersdorf|")
            .Replace("|Kalk|Deutz|", "|Kalk-Deutz|")
            .Replace("|Kalk|Deutzer|", "|Kalk-Deutzer|")
            .Replace("|Hohe|Wand|", "|Hohe Wand|")
            .Replace("|Hohen|Wand|", "|Hohen Wand|")
            .Replace("|Hohewand|", "|Hohe Wand|")
            .Replace("|Alten|Markt|", "|Altenmarkt|")
            .Replace("|Kirch|Hof|", "|Kirchhof|")
            .Replace("|Bisc|Hof|", "|Bischof|")
            .Replace("|Wiener|Neustadt|", "|Wiener Neustadt|")
            .Replace("|Wiener|Neustädter|", "|Wiener Neustädter|")
            .Replace("|St.|Pölten|", "|St. Pölten|")
            .Replace("|St.|Pöltner|", "|St. Pöltner|")
            .Replace("|Gross|", "|Groß|")
            .Replace("|Nr|", "|Nr.|")
            .Replace("|Und|", "|und|");
        words = s.Trim('|').Split('|').ToList();

        // A leading Groß or Klein is merged with a following non-type word: "Klein Wien" becomes
        // "Kleinwien".
        if (words.Count > 1) {
            if (words[0] == "Groß" || words[0] == "Klein") {
                if (!StreetTypes.Contains(words[1])) {
                    var n = words[0] + words[1].ToLowerInvariant();
                    words.RemoveRange(0, 2);
                    words.Insert(0, n);
                }
            }
        }
        // StartsWith also catches already-merged single words. "Kleinwien" matches "Klein-Wien"
        // once the hyphen is ignored, so the list spelling replaces it.
        if (words[0].StartsWith("Groß") || words[0].StartsWith("Klein")) {
            var nln = LocalityNames.FirstOrDefault(n => n.Replace(" ", "").Replace("-", "").Equals(words[0], StringComparison.InvariantCultureIgnoreCase));
            if (nln != null) {
                words[0] = nln;
            }
        }
        if (words.Count > 2 && words[^2] == "in") {
            // - street in locality -> street only e.g. "Weinstraße in Langenlois"
            words.RemoveRange(words.Count - 2, 2);
        }

        // Default joiner, used when the type rules below do not apply. A hyphen in the input keeps
        // hyphens, as in a single-word or type-first name.
        var space = name.Contains('-') ? '-' : ' ';
        if (words.Count > 1) {
            // With the type first, as in "Platz der Republik", the words stay separated by spaces.
            if (StreetTypes.Contains(words[0]) && !StreetTypes.Contains(words[^1])) {
                space = ' ';
            } else if (StreetTypes.Contains(words[^1])) {
                var street = words[^1];
                // nextcombine glues the type to the preceding word. nohyphenpre joins all words
                // with hyphens. hyphen2 keeps the type separate. hyphen marks an adjective
                // directly before the type.
                var nextcombine = true;
                var hyphen = StreetAdjectives.Contains(words[^2].ToLowerInvariant());
                var nohyphenpre = false;
                var hyphen2 = false;

                var i = words.FindLastIndex(IsGeographicalDerivativeName);
                // A place derivative earlier than the word before the type forces hyphens: "Retzer
                // Alte Gasse" becomes "Retzer-Alte-Gasse". Haupt, Bundes and Keller are exempt, so
                // "Wiener Haupt Straße" still becomes "Wiener Hauptstraße".
                if (i >= 0 && i < words.Count - 2 && words[^2] != "Haupt" && words[^2] != "Bundes" && words[^2] != "Keller") {
                    hyphen2 = nohyphenpre = true;
                } else if (words.Any(w => w.Contains(' ') && !IsGeographicalDerivativeName(w))) {
                    hyphen2 = nohyphenpre = true;
                } else if (StreetNumbers.Contains(words[0])) {
                    hyphen2 = nohyphenpre = true;
                } else if (!StreetPrepositions.Contains(words[0]) && !StreetArticles.Contains(words[0])) {
                    // A preposition after a non-preposition first word forces hyphens: "Kirche am
                    // Weg" becomes "Kirche-am-Weg".
                    if (words.FindIndex(StreetPrepositions.Contains) > 0) {
                        hyphen2 = nohyphenpre = true;
                    }
                }
                // Two or more dotted abbreviations, von or van, St., a leading title or any given
                // name mark a person's name, which is written with hyphens.
                if (words.Count(w => w.Contains('.')) >= 2 || words.Contains("van") || words.Contains("von") ||
                    words.Contains("St.") || StreetPersonTitles.Contains(words[0]) || words.Any(IsGivenName)
                ) {
                    nohyphenpre = true;
                }
                // The type is not glued after an article, after a preposition, or after an
                // adjective in a non-hyphenated name.
                if ((!nohyphenpre && hyphen) || StreetArticles.Contains(words[^2]) || StreetPrepositions.Contains(words[^2])) {
                    nextcombine = false;
                }
                // Before the type, a word ending in "er" that is not a listed surname stays
                // separate only if it is a place derivative. So "Wiener Straße" keeps its space,
                // and other "-er" words are glued on.
                if (!nohyphenpre && words[^2].EndsWith("er") && !StreetLastNames.Contains(words[^2])) {
                    hyphen2 = IsGeographicalDerivativeName(words[^2]);
                } else if (words.Count >= 3 && words.Contains("Bad")) {
                    hyphen2 = nohyphenpre = true;
                }

                space = nohyphenpre ? '-' : ' ';
                // A two-word name flagged only as a person's name is glued instead: "Anton Gasse"
                // becomes "Antongasse".
                if (nohyphenpre && words.Count == 2 && !hyphen2) {
                    nohyphenpre = false;
                    nextcombine = true;
                }
                if (hyphen2 | nohyphenpre) {
                    nextcombine = false;
                }

                if (nextcombine) {
                    var n = words[^2] + street.ToLowerInvariant();
                    words.RemoveRange(words.Count - 2, 2);
                    words.Add(n);
                }
                if (nohyphenpre) {
                    // Spaces inside merged entries become hyphens, so the whole name is one
                    // hyphenated chain.
                    words = words.Select(w => w.Replace(' ', '-')).ToList();
                }
            }
        }

        // A leading preposition stays separated by a space, and the rest is hyphenated: "am Johann
        // Strauß Weg" becomes "am Johann-Strauß-Weg". von and van remain part of the chain.
        if (space == '-' && StreetPrepositions.Contains(words[0]) && words[0] != "von" && words[0] != "van") {
            space = ' ';
            int i;
            // Index checked before reading words[i], so a name made only of prepositions stops at
            // the end of the list.
            for (i = 0; i < words.Count && StreetPrepositions.Contains(words[i]); i++) { }
            var nu = string.Join('-', words.Skip(i));
            words = words.Take(i).Append(nu).ToList();
        }

        name = string.Join(space, words);
        // Raises the first letter, which is needed when the name starts with a lower-case article
        // or preposition, giving "Am Johann-Strauß-Weg".
        return name[..1].ToUpperInvariant() + name[1..];
    }

    private static bool IsGivenName(this string word)
    {
        return StreetGivenNames.Contains(word);
    }

    /// <summary>
    /// Only the fixed StreetLastNames set counts as family names.
    /// </summary>
    private static bool IsFamilyName(this string word)
    {
        if (StreetLastNames.Contains(word)) {
            return true;
        }
        return false;
    }

    private static bool IsPersonalName(this string word)
    {
        return word.IsGivenName() || word.IsFamilyName();
    }

    private static bool IsGeographicalDerivativeName(this string word)
    {
        // Only words ending in "er" qualify, and listed given or family names are excluded, so
        // "Habsburger" is not a place derivative even though it ends in "burger". The rest is
        // decided by fixed prefixes, place-name suffixes and a few whole words.
        if (!word.EndsWith("er") || word.IsPersonalName() || word == "Weißer") {
            return false;
        } else {
            return word.StartsWith("St. ") || word.StartsWith("Ober ") || word.StartsWith("Unter ") || word.StartsWith("Maria") ||
                word.EndsWith("sdorfer") || word.EndsWith("ndorfer") || word.EndsWith("ldorfer") || word.EndsWith("felder") ||
                word.EndsWith("sthaler") || word.EndsWith("nthaler") || word.EndsWith("lthaler") ||
                word.EndsWith("dauer") || word.EndsWith("lauer") || word.EndsWith("mauer") || word.EndsWith("nauer") || word.EndsWith("ßauer") ||
                word.EndsWith("lbacher") || word.EndsWith("nbacher") || word.EndsWith("ßbacher") ||
                word.EndsWith("ringer") || word.EndsWith("singer") ||
                word.EndsWith("sbrunner") || word.EndsWith("nbrunner") || word.EndsWith("lbrunner") || word.EndsWith("abrunner") ||
                word.EndsWith("ingbrunner") ||
                word.EndsWith("sburger") || word.EndsWith("nburger") || word.EndsWith("mburger") || word.EndsWith("lburger") ||
                word.EndsWith("neuburger") ||
                word.EndsWith("berger") || word.EndsWith("winkler") ||
                word.EndsWith("lsteiner") || word.EndsWith("nsteiner") ||
                word.EndsWith("städter") || word.EndsWith("stättner") || word.EndsWith("stettner") ||
                word.EndsWith("brücker") || word.EndsWith("further") || word.EndsWith("furter") ||
                word.EndsWith("aaer") || word.EndsWith("seer") || word.EndsWith("leer") || word.EndsWith("tzner") ||
                word.EndsWith("zeller") || word.EndsWith("rther") || word.EndsWith("sdner") ||
                word.EndsWith("gerner") || word.EndsWith("berner") || word.EndsWith("frieder") ||
                word.EndsWith("litzer") || word.EndsWith("mitzer") || word.EndsWith("eutzer") || word.EndsWith("loner") ||
                word.EndsWith("skirchner") || word.EndsWith("nkirchner") || word.EndsWith("ingkirchner") ||
                word.EndsWith("ziger") || word.EndsWith("ließer") || word.EndsWith("gerer") || word.EndsWith("kreuzer") ||
                word == "Wiener" || word == "Brünner" || word == "Znaimer" || word == "Triester" ||
                word == "Prager" || word == "Berliner" || word == "Basler" || word == "Retzer" || word == "Tullner" || word == "Badner" ||
                word == "Gruber" || word == "Sulzer" || word == "Harraser" || word == "Dörfleser" ||
                word == "Neusiedler" || word == "Dornauer" || word == "Siebenhauser" ||
                word == "Alser" || word == "Bockenheimer";
        }
    }
}
