/*
 * Supplies a fixed array of German words.
 */
namespace Lanbelix.Core.Store;

/// <summary>The German wordlist.</summary>
public static class Wordlist
{
    /// <summary>
    /// The array holds exactly 256 entries, 25 rows of ten plus six, so any index from 0 to 255
    /// picks exactly one word. Every entry is lowercase ASCII with no umlauts. The order is not
    /// strictly alphabetical (butter comes before bulle), so lookups go by index and not by binary
    /// search. static readonly fixes the reference but not the elements, so writing to an element
    /// changes it for every reader.
    /// </summary>
    public static readonly string[] German =
    [
        "anker", "apfel", "arbeit", "atlas", "auge", "autor", "bach", "balken", "banane", "band",
        "bauer", "baum", "becher", "berg", "beruf", "besen", "beton", "bild", "birne", "blatt",
        "blei", "blick", "blume", "boden", "bogen", "bohne", "boot", "bote", "brand", "brett",
        "brief", "brot", "bruch", "brunnen", "buch", "butter", "bulle", "bund", "burg", "busch",
        "dach", "dampf", "daten", "decke", "degen", "delfin", "diamant", "dichter", "diele", "ding",
        "distel", "docht", "dolch", "donner", "dorf", "dorn", "draht", "drache", "druck", "duft",
        "duell", "eber", "ecke", "edel", "efeu", "eiche", "eimer", "eisen", "elch", "ende",
        "engel", "ente", "erde", "ernte", "esel", "essig", "fabrik", "faden", "fahne", "falke",
        "falte", "farbe", "fasan", "fass", "feder", "feige", "feld", "fels", "fenster", "ferien",
        "fest", "feuer", "figur", "film", "finger", "fisch", "flamme", "flasche", "fleck", "flotte",
        "fluss", "folge", "form", "forst", "foto", "frage", "frost", "frucht", "fuchs", "funke",
        "gabel", "galerie", "garten", "gasse", "gast", "gebiet", "gedanke", "geduld", "gefahr", "gegend",
        "geist", "gelb", "geld", "genie", "gerste", "gesang", "gewinn", "gipfel", "glanz", "glas",
        "glocke", "gold", "granit", "gras", "grenze", "groschen", "grotte", "gruppe", "gurke", "gurt",
        "hafen", "hahn", "haken", "halle", "hammer", "hand", "hase", "haut", "hebel", "heide",
        "held", "hemd", "herbst", "herde", "herz", "heu", "himmel", "hirsch", "hitze", "hobel",
        "hocker", "holz", "honig", "horn", "hotel", "hufe", "huhn", "hummel", "hund", "hunger",
        "hut", "hymne", "idee", "igel", "insel", "jacke", "jagd", "jahr", "kabel", "kajak",
        "kahn", "kaiser", "kamel", "kamin", "kamm", "kanal", "kante", "kanu", "karte", "kasten",
        "katze", "kegel", "keil", "keller", "kerbe", "kerze", "kette", "kiefer", "kies", "kind",
        "kirche", "kiste", "klang", "klasse", "klee", "klinge", "klippe", "kloster", "knopf", "koch",
        "koffer", "kohle", "kolben", "komet", "konsul", "kopf", "korb", "korn", "kraft", "kran",
        "krater", "krebs", "kreis", "kreuz", "krone", "krug", "kuchen", "kugel", "kuh", "kunst",
        "kupfer", "kurve", "lachs", "laden", "lage", "lampe", "land", "laterne", "laub", "laune",
        "leder", "leiter", "lerche", "licht", "lied", "linde", "linie", "lippe", "luchs", "luft",
        "lupe", "mais", "mandel", "mantel", "markt", "marmor",
    ];
}
