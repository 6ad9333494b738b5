/*
 * Holds a single shared, mutable static Pitch value, starting at zero.
 */
namespace ValvaRel.Guns
{
    public static class ToolGunManager
    {
        public static float Pitch = 0f;
    }
}
