// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Drawing : l'enregistrement des polices des états.
using QuestPDF.Elements;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        /// <summary>La police du fichier sert ensuite sous le nom de famille écrit dans le fichier.</summary>
        public static void RegisterFontFromFile(string filePath) => Polices.Enregistre(filePath);
    }
}
