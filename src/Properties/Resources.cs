using System.IO;

namespace WelleNia.Properties
{
    /// <summary>
    /// Resources embedded in the program.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Wave.wav: 8-bit mono PCM at 8000 samples per second after a 44-byte RIFF header.
        /// </summary>
        internal static byte[] Wave { get; } = Read("WelleNia.Properties.Wave.wav");

        static byte[] Read(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
