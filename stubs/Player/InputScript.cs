// Stand-in for the Unity player: placeholder for the Input helper's input script reader.
static class InputScript
{
    public static void Attach(string[] args) { }
}
