namespace std
{
    // A native string as the library hands it back: its characters, ended by a zero.
    public unsafe struct StdString
    {
        public sbyte* Text;
    }
}
