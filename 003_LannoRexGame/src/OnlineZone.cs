/*
 * Names online zones: Tab, Query, Search, Row, Footer, or None.
 */
namespace LannoRex.Game
{
    public enum OnlineZone
    {
        None,
        Tab,
        Query,
        Search,
        Row,
        Footer,
    }
}
