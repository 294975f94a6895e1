namespace Ldcommon
{
    public static class clsutil
    {
        /// <summary>
        /// The lookup of the product's hidden message texts; this library holds none of them, so it returns the
        /// message number as text.
        /// </summary>
        public static string getmessage(int tnMessagenumber)
        {
            return tnMessagenumber.ToString();
        }
    }
}
