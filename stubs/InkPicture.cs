// Stand-in for MSINKAUTLib, Windows' Tablet PC ink library: only ink kept as a GIF image is read and written back.
// Ink serialized format is refused, as decoding it would outgrow its one caller.
using System;

namespace MSINKAUTLib
{
    public enum InkPersistenceFormat
    {
        IPF_GIF = 2
    }

    public enum InkPersistenceCompressionMode
    {
        IPCM_Default = 0
    }

    public class InkPicture
    {
        public InkDisp Ink { get; } = new InkDisp();
    }

    public class InkDisp
    {
        private byte[] gif;

        public void Load(byte[] data)
        {
            if (data.Length < 6 || data[0] != 'G' || data[1] != 'I' || data[2] != 'F')
            {
                throw new NotSupportedException("This stand-in for MSINKAUTLib does not decode ink serialized format; only ink kept as a GIF image.");
            }
            gif = data;
        }

        public byte[] Save(InkPersistenceFormat format, InkPersistenceCompressionMode compression)
        {
            return gif;
        }
    }
}
