/*
 * Sets up an area, tables and a reservation through FloorService and ReservationService. It then
 * checks what OrderService.GetTables reports for them and what deletion allows.
 */
using System;
using System.Linq;
using TorraLia.Models;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class FloorServiceTests
    {
        [Fact]
        public void TablesAddedShowOnTheFloor()
        {
            TestDb.Use();
            var a = new Area { Name = "Test Bölge", SortOrder = 9 };
            FloorService.SaveArea(a);
            var t = new DiningTable { AreaId = a.Id, Name = "TB-0", Capacity = 2, IsActive = true };
            FloorService.SaveTable(t);
            // AddTables with prefix TB-, numbers 1 to 3 and capacity 6 adds TB-1, TB-2 and TB-3.
            // With TB-0 saved first at capacity 2, the area lists four tables in name order, and
            // the last one has capacity 6.
            FloorService.AddTables(a.Id, "TB-", 1, 3, 6);

            var floor = OrderService.GetTables().Where(x => x.AreaId == a.Id).ToList();
            Assert.Equal(new[] { "TB-0", "TB-1", "TB-2", "TB-3" }, floor.Select(x => x.Name).ToArray());
            Assert.Equal(6, floor.Last().Capacity);
            Assert.Equal("Test Bölge", FloorService.Tables(true).First(x => x.Id == t.Id).AreaName);

            // an area that still has tables is kept; a table without history is deleted outright
            Assert.NotNull(FloorService.DeleteArea(a.Id));
            Assert.Null(FloorService.DeleteTable(t.Id));
            Assert.DoesNotContain(FloorService.Tables(false), x => x.Id == t.Id);
        }

        [Fact]
        public void ReservationListedShownOnItsTableThenArrived()
        {
            TestDb.Use();
            var a = new Area { Name = "Rez Bölge" };
            FloorService.SaveArea(a);
            var t = new DiningTable { AreaId = a.Id, Name = "R-1", Capacity = 4, IsActive = true };
            FloorService.SaveTable(t);
            var r = new Reservation { CustomerName = "deniz ışık", Phone = "0555 111 22 33", ReservedAt = DateTime.Now.AddHours(1), GuestCount = 3, TableId = t.Id };
            // The name is stored upper-cased with Turkish rules, so i becomes İ and ı becomes I. A
            // reservation an hour ahead shows its table as Rezerve with that name on the tile.
            ReservationService.Save(r);

            var day = ReservationService.ForDay(r.ReservedAt).Single(x => x.Id == r.Id);
            Assert.Equal("R-1", day.TableName);
            Assert.Equal("DENİZ IŞIK", day.CustomerName);
            var tile = OrderService.GetTables().Single(x => x.Id == t.Id);
            Assert.Equal(TableState.Rezerve, tile.State);
            Assert.Equal("DENİZ IŞIK", tile.ReservationName);

            // Status 1, which the test name calls arrived, stays on the reservation row and
            // returns the table tile to Bos.
            ReservationService.SetStatus(r.Id, 1);
            Assert.Equal(1, ReservationService.ForDay(r.ReservedAt).Single(x => x.Id == r.Id).Status);
            Assert.Equal(TableState.Bos, OrderService.GetTables().Single(x => x.Id == t.Id).State);
        }
    }
}
