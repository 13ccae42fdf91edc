/*
 * Names the two colour themes the program can use: light and dark.
 */
namespace PstViewer.Themes
{
    public enum AppTheme
    {
        Light,
        Dark
    }
}
