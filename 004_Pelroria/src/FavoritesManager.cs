/*
 * Stores a list of favorite IP addresses in an INI file as one comma-separated value under a fixed
 * section and key. It uses the Windows profile-string API. LoadFavorites returns the non-empty
 * pieces of that value, and SaveFavorites writes the joined list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelroria
{
    public class FavoritesManager : IFavoritesManager
    {
        private readonly string _favoritesFile;

        public FavoritesManager(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("filename cannot be null or empty.");
            }
            _favoritesFile = filename;
        }

        /// <summary>
        /// Loads the favorites list from the ini file.
        /// </summary>
        public IEnumerable<string> LoadFavorites()
        {
            var buffer = new StringBuilder(8192);
            // The value is read into an 8192-character buffer; if the key or file is missing, the
            // empty default gives an empty list.
            GetPrivateProfileString("Favorites", "IpAddresses", string.Empty, buffer, buffer.Capacity, _favoritesFile);
            return buffer.ToString().Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Saves the favorites list to the ini file.
        /// </summary>
        public bool SaveFavorites(IEnumerable<string> favoriteList)
        {
            if (favoriteList == null)
            {
                throw new ArgumentNullException("favoriteList");
            }
            string sJoin = string.Join(",", favoriteList.ToList());
            // Returns the Win32 result: true when the write succeeded.
            return WritePrivateProfileString("Favorites", "IpAddresses", sJoin, _favoritesFile);
        }

        [DllImport("kernel32.dll")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);
    }
}
