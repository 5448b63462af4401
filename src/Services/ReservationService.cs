/*
 * Reads and writes rows of the Reservations table. Each write runs inside Db.Tx and ends with
 * Db.Touch on both "reservations" and "tables". Reads come one day at a time, and Save inserts or
 * updates by Id.
 */
using System;
using System.Collections.Generic;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Rezervasyon defteri. Bekleyen rezervasyonlar masa kartlarında görünür (OrderService.GetTables).</summary>
    public static class ReservationService
    {
        /// <summary>Günün tüm rezervasyonları (her durumda), saate göre.</summary>
        public static List<Reservation> ForDay(DateTime day)
        {
            // The range is half-open, from midnight to the next midnight. A DateTime with a time
            // of day, such as 14:30, still covers the whole day, and a reservation at exactly the
            // next midnight belongs to the next day.
            DateTime from = day.Date, to = from.AddDays(1);
            // The LEFT JOIN keeps reservations that have no table; their TableName is null.
            return Db.Query<Reservation>(@"SELECT r.*, t.Name AS TableName FROM Reservations r LEFT JOIN DiningTables t ON t.Id=r.TableId
                WHERE r.ReservedAt >= @from AND r.ReservedAt < @to ORDER BY r.ReservedAt", new { from, to });
        }

        /// <summary>0 bekliyor, 1 geldi, 2 iptal.</summary>
        public static void SetStatus(int id, int status)
        {
            Db.Tx(s =>
            {
                s.Exec("UPDATE Reservations SET Status=@status WHERE Id=@id", new { status, id });
                Db.Touch(s, "reservations", "tables");
            });
        }

        public static int Save(Reservation r)
        {
            return Db.Tx(s =>
            {
                // The name is normalised before args is built, so both the stored row and the
                // caller's object carry the NameCase result.
                r.CustomerName = CustomerService.NameCase(r.CustomerName);
                var args = new { r.Id, r.TableId, r.CustomerName, r.Phone, r.ReservedAt, r.GuestCount, r.Note };
                // Id 0 inserts and writes the new identity back onto r. Status is in neither
                // statement and changes only through SetStatus.
                if (r.Id == 0)
                    r.Id = s.Scalar<int>(@"INSERT INTO Reservations(TableId, CustomerName, Phone, ReservedAt, GuestCount, Note) OUTPUT INSERTED.Id
                        VALUES(@TableId,@CustomerName,@Phone,@ReservedAt,@GuestCount,@Note)", args);
                else
                    s.Exec("UPDATE Reservations SET TableId=@TableId, CustomerName=@CustomerName, Phone=@Phone, ReservedAt=@ReservedAt, GuestCount=@GuestCount, Note=@Note WHERE Id=@Id", args);
                Db.Touch(s, "reservations", "tables");
                return r.Id;
            });
        }
    }
}
