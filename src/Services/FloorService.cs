/*
 * Maintains the floor plan of areas and dining tables in the database. Each write runs inside
 * Db.Tx with the session s. Each write uses Id 0 to tell an insert from an update, and each one
 * calls Db.Touch with "tables" in the same transaction. The two delete methods return a warning
 * string and change nothing while rows still depend on the target, and return null once the work
 * is done. Tables are read joined to their area, so the area order drives the table order.
 */
using System;
using System.Collections.Generic;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Bölgeler ve masalar (kat planı tanımı).</summary>
    public static class FloorService
    {
        /// <summary>
        /// Ties on SortOrder fall back to Id, so the order stays stable when SortOrder values
        /// repeat.
        /// </summary>
        public static List<Area> Areas() => Db.Query<Area>("SELECT * FROM Areas ORDER BY SortOrder, Id", null);

        /// <summary>
        /// Filtering only adds the WHERE clause. Sorting goes by area first and then by table, so
        /// tables come grouped by area in the area's own order. AreaName comes from an inner join,
        /// so a table whose AreaId matches no area is left out.
        /// </summary>
        public static List<DiningTable> Tables(bool activeOnly) =>
            Db.Query<DiningTable>("SELECT t.*, a.Name AS AreaName FROM DiningTables t JOIN Areas a ON a.Id=t.AreaId" +
                (activeOnly ? " WHERE t.IsActive=1" : "") + " ORDER BY a.SortOrder, a.Id, t.SortOrder, t.Id", null);

        public static int SaveArea(Area a)
        {
            return Db.Tx(s =>
            {
                // Id 0 means a new row. The identity from OUTPUT INSERTED.Id is written back onto
                // the passed object, so the caller's Area holds its new Id after the call.
                if (a.Id == 0)
                    a.Id = s.Scalar<int>("INSERT INTO Areas(Name, SortOrder) OUTPUT INSERTED.Id VALUES(@Name,@SortOrder)", new { a.Name, a.SortOrder });
                else
                    s.Exec("UPDATE Areas SET Name=@Name, SortOrder=@SortOrder WHERE Id=@Id", new { a.Name, a.SortOrder, a.Id });
                Db.Touch(s, "tables");
                return a.Id;
            });
        }

        /// <summary>Masası olan bölge silinmez; dönüş: uyarı metni ya da null.</summary>
        public static string DeleteArea(int id)
        {
            return Db.Tx(s =>
            {
                // This check runs before anything is deleted. An area that still has tables is
                // left unchanged, and only the message is returned.
                if (s.Scalar<int>("SELECT COUNT(*) FROM DiningTables WHERE AreaId=@id", new { id }) > 0)
                    return "Bu bölgede masa var. Önce masaları silin veya başka bölgeye taşıyın.";
                // The name is read before the delete because the row is gone afterwards and the
                // audit entry needs it.
                string name = s.Scalar<string>("SELECT Name FROM Areas WHERE Id=@id", new { id });
                s.Exec("DELETE FROM Areas WHERE Id=@id", new { id });
                Audit.Log(s, "Bölge Silindi", name);
                Db.Touch(s, "tables");
                return null;
            });
        }

        public static int SaveTable(DiningTable t)
        {
            return Db.Tx(s =>
            {
                var args = new { t.Id, t.AreaId, t.Name, t.Capacity, t.SortOrder, t.IsActive };
                if (t.Id == 0)
                    t.Id = s.Scalar<int>("INSERT INTO DiningTables(AreaId, Name, Capacity, SortOrder, IsActive) OUTPUT INSERTED.Id VALUES(@AreaId,@Name,@Capacity,@SortOrder,@IsActive)", args);
                else
                    s.Exec("UPDATE DiningTables SET AreaId=@AreaId, Name=@Name, Capacity=@Capacity, SortOrder=@SortOrder, IsActive=@IsActive WHERE Id=@Id", args);
                Db.Touch(s, "tables");
                return t.Id;
            });
        }

        /// <summary>Açık siparişi olan masa silinmez; geçmiş siparişi olan masa pasif yapılır. Dönüş: uyarı metni ya da null.</summary>
        public static string DeleteTable(int id)
        {
            return Db.Tx(s =>
            {
                // Status 0 counts as an open order here. Any such order stops the call before any
                // change is made.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE TableId=@id AND Status=0", new { id }) > 0)
                    return "Bu masada açık sipariş var. Önce siparişi kapatın veya başka masaya aktarın.";
                string name = s.Scalar<string>("SELECT Name FROM DiningTables WHERE Id=@id", new { id });
                // Any order at all, closed ones included, keeps the row. The table is only set
                // inactive, so past orders still refer to it.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Orders WHERE TableId=@id", new { id }) > 0)
                {
                    s.Exec("UPDATE DiningTables SET IsActive=0 WHERE Id=@id", new { id });
                    Audit.Log(s, "Masa Pasif", name);
                }
                else
                {
                    // Reservations lose their table link before the delete, so none keeps pointing
                    // at the removed row. This is why "reservations" is touched as well.
                    s.Exec("UPDATE Reservations SET TableId=NULL WHERE TableId=@id", new { id });
                    s.Exec("DELETE FROM DiningTables WHERE Id=@id", new { id });
                    Audit.Log(s, "Masa Silindi", name);
                }
                Db.Touch(s, "tables", "reservations");
                return null;
            });
        }

        /// <summary>Toplu masa: ön ek + numara (ör. B-7, B-8 ...), sıra numarası aynı.</summary>
        public static void AddTables(int areaId, string prefix, int from, int count, int capacity)
        {
            Db.Tx(s =>
            {
                // Numbers run from `from` to from+count-1 and also serve as SortOrder. Prefix
                // "B-", from 7 and count 3 give B-7, B-8 and B-9 with SortOrder 7, 8 and 9. A
                // count of 0 or less inserts nothing but still touches "tables".
                for (int i = from; i < from + count; i++)
                    s.Exec("INSERT INTO DiningTables(AreaId, Name, Capacity, SortOrder) VALUES(@areaId,@name,@capacity,@i)",
                        new { areaId, name = prefix + i, capacity, i });
                Db.Touch(s, "tables");
            });
        }
    }
}
