namespace FirstPersonView
{
    /// <summary>
    /// Detects LethalPhones by its loaded assembly, once at startup.
    /// </summary>
    internal static class LethalPhonesCompat
    {
        public static bool Present { get; private set; }

        public static void Initialize()
        {
            Present = Reflection.FindAssembly("LethalPhones") != null;
            if (Present)
            {
                Plugin.Log.LogInfo("LethalPhones detected.");
            }
        }
    }
}
