namespace briteDor.tool
{
    public static class GetName
    {

        public static string GetCurrentName()
        {
            return System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name;
        }
    }
}
