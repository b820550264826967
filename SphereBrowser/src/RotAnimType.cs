/*
 * Distinguishes two states: None at zero and RotAnim at one.
 */
namespace SphereBrowser
{
    enum RotAnimType
    {
        None = 0,
        RotAnim = 1,
    }
}
