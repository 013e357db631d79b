// The Windows Forms template generates this class for newer frameworks; on net48 nothing does, so
// it is written here with what net48 has of it.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
