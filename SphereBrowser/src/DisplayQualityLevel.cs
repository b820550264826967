/*
 * Orders three quality levels, with High at zero and Low at two.
 */
namespace SphereBrowser
{
    enum DisplayQualityLevel
    {
        High = 0,
        Medium = 1,
        Low = 2,
    }
}
