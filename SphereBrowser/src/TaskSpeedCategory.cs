namespace SphereBrowser
{
    /// <summary>
    /// Grades task speed in four steps, from Instant at zero to SlowAndCanHang at three.
    /// </summary>
    enum TaskSpeedCategory
    {
        Instant = 0,
        Medium = 1,
        Slow = 2,
        SlowAndCanHang = 3,
    }
}
