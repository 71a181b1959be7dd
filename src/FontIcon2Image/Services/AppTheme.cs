namespace FontIcon2Image.Services;

public enum AppTheme
{
    System,
    Light,
    Dark
}
