/*
 * Lists six context menu kinds with explicit values from zero to five.
 */
namespace SphereBrowser
{
    enum ContextMenuType
    {
        CMT_NORMAL = 0,
        CMT_DROPONTOCLIPBOARD = 1,
        CMT_ONMYFILETAGLIST = 2,
        CMT_ONMYDELICIOUSTAGLIST = 3,
        CMT_ONCOMMONDELICIOUSTAGLIST = 4,
        CMT_ONFILENAMELIST = 5,
    }
}
