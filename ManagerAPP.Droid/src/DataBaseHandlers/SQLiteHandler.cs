/*
 * Supplies SQLite connections to a database file in the app's personal folder, and copies a
 * bundled raw resource into place whenever that file is missing. GetConnection works out the path
 * once, caches it in _filename, seeds the file through ReadWriteStream if needed, and then opens a
 * connection. GetDatabaseSize reads the same cached path, so it returns 0 until GetConnection has
 * run at least once.
 */
using System;

using SQLite;
using System.IO;
using Xamarin.Forms;

namespace ManagerAPP.Droid.DataBaseHandlers
{
    class SQLiteHandler : DataBaseHandler.ISQLite
    {
        private string _filename;

        public SQLiteHandler()
        {
    
        }

        public SQLiteConnection GetConnection()
        {
            // The path is built only on the first call, and later calls reuse the cached value.
            if (_filename == null)
            {
                var sqliteFilename = "MyManagerAPP.db3";
                var documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Returns the documents folder path
                _filename = Path.Combine(documentsPath, sqliteFilename);
            }

            Console.WriteLine(_filename);

            // The database is seeded only when the file is absent, so an existing database is
            // never overwritten by the resource copy.
            if (!File.Exists(_filename))
            {
                Stream readStream = Forms.Context.Resources.OpenRawResource(Resource.Raw.TorletroMenuData);
                var writeStream = new FileStream(_filename, FileMode.OpenOrCreate, FileAccess.Write);

                ReadWriteStream(readStream, writeStream);
            }

            // Each call creates a new connection, which the caller holds and must dispose.
            return new SQLiteConnection(_filename, true);
        }

        /// <summary>
        /// Copies in 256-byte chunks until Read returns 0, then closes both streams, so callers
        /// must not use them afterwards.
        /// </summary>
        private void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read(buffer, 0, Length);

            // write the required bytes
            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }

            readStream.Close();
            writeStream.Close();
        }

        public ulong GetDatabaseSize()
        {
            // Before GetConnection has set the path, there is no file to measure.
            if (_filename == null)
                return 0;

            return (ulong)new Java.IO.File(_filename).Length();
        }
    }
}
