/*
 * Numbers the data-selection categories. Each first-named member carries its display text in a
 * Description attribute, and the upper-case members are second names for the same values, so
 * DOCUMENTS equals Documents (9) and FILES equals FilesFolders (11).
 */
using System.ComponentModel;

namespace LanreNor
{
    public enum DataSelectionType
    {
        /// <summary>
        /// Only the first name of each value has a Description, and ToString on a value with two
        /// names may return either one, so compare values, not names.
        /// </summary>
        [Description("INVALID")]
        INVALID = 0,
        [Description("Desktop")]
        Desktop = 1,
        [Description("Photos")]
        Photos = 2,
        [Description("Music")]
        Music = 3,
        [Description("Videos")]
        Videos = 4,
        [Description("Financial Data")]
        Financial = 5,
        [Description("Office Files")]
        Office = 6,
        [Description("E-Books")]
        Books = 7,
        [Description("Bookmarks")]
        Bookmarks = 8,
        [Description("My Documents")]
        Documents = 9,
        [Description("Email and Cookies")]
        Mail = 10,
        [Description("Files & Folders")]
        FilesFolders = 11,
        [Description("ColdStorage")]
        ColdStorage = 12,
        [Description("ColdStorageSnapShot")]
        ColdStorageSS = 13,
        [Description("OCR")]
        OCR = 14,

        // the upper-case names the data-selection scanner uses
        DESKTOP = Desktop,
        PHOTOS = Photos,
        MUSIC = Music,
        VIDEOS = Videos,
        FINANCIAL = Financial,
        OFFICE = Office,
        BOOKS = Books,
        BOOKMARKS = Bookmarks,
        DOCUMENTS = Documents,
        MAIL = Mail,
        FILES = FilesFolders,
        COLDSTORAGE = ColdStorage,
        COLDSTORAGECUSTOM = ColdStorageSS,
        OCRSCAN = OCR,
    }
}
