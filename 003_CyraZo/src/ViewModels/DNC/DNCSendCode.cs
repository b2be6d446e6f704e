namespace CyraZo.ViewModels.DNC
{
    /// <summary>
    /// One line of a DNC file: its index in the file, its text, and the bytes that go out for it.
    /// </summary>
    public class DNCSendCode
    {
        public DNCSendCode(int index, string codeLine, byte[] data)
        {
            Index = index;
            CodeLine = codeLine;
            Data = data;
        }

        public int Index { get; }

        public string CodeLine { get; }

        public byte[] Data { get; }
    }
}
