/*
 * Lists product editions as named constants; edition_unknown comes first, so it is the enum's
 * default value of zero.
 */
namespace RENMETO.Util
{
    public enum KcEdition
    {
        edition_unknown,
        edition_desktop,
        edition_office,
        edition_pro_scan,
        edition_pro_index,
        edition_pro_server,
        edition_trial,
        edition_lite,
        edition_network,
        edition_oem,
        edition_auto_import,
        edition_limited
    }
}
