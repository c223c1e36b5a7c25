/*
 * Holds three map-related IDs, all zero at construction and zeroed again by Clear.
 */
namespace RogueLive
{
    public class MapBackupData
    {
        public int mapID        { get; set; }
        public int mapEntryID   { get; set; }
        public int campID       { get; set; }

        public void Clear()
        {
            mapID = 0;
            mapEntryID = 0;
            campID = 0;
        }
    }
}
