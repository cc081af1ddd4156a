/// <summary>
/// Internal empty DeveloperMenuBase subclass, visible only within its own assembly.
/// </summary>
internal class DeveloperMenuWardrobe : DeveloperMenuBase
{
}
