/*
 * Builds a cash drawer summary for a time range by combining per-method payment totals from
 * ReportService.ByPaymentMethod with the manual cash movements recorded here. Add writes each
 * movement together with an audit entry, and the computed properties of CashSummary derive the
 * expected drawer cash from the loaded figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    public class CashSummary
    {
        public decimal Opening { get; set; }
        public decimal CashIn { get; set; }
        public decimal CashOut { get; set; }
        public Dictionary<string, decimal> Payments { get; set; } = new Dictionary<string, decimal>();
        public decimal CashSales => Payments.TryGetValue("Nakit", out var v) ? v : 0;
        /// <summary>
        /// Example: Opening 500, CashSales 1200, CashIn 100 and CashOut 300 give 1500; a range with
        /// no "Nakit" payments contributes 0 for CashSales.
        /// </summary>
        public decimal ExpectedCash => Opening + CashSales + CashIn - CashOut;
        public decimal TotalSales => Payments.Values.Sum();
    }

    public static class CashService
    {
        public static List<CashMovement> Movements(DateTime from, DateTime to) =>
            Db.Query<CashMovement>("SELECT m.*, u.FullName AS UserName FROM CashMovements m LEFT JOIN Users u ON u.Id=m.UserId WHERE m.CreatedAt >= @from AND m.CreatedAt < @to ORDER BY m.Id DESC", new { from, to });

        public static void Add(string type, decimal amount, string description)
        {
            Db.Exec("INSERT INTO CashMovements(Type, Amount, Description, UserId) VALUES(@type,@amount,@description,@u)",
                new { type, amount, description, u = Session.UserId });
            Audit.Log("Kasa " + type, $"{amount:N2} - {description}");
        }

        public static CashSummary Summary(DateTime from, DateTime to)
        {
            var s = new CashSummary();
            foreach (var p in ReportService.ByPaymentMethod(from, to)) s.Payments[p.Key] = p.Value;
            var moves = Movements(from, to);
            // Movements are summed by exact Type string, so several opening entries in one range
            // add together, and a movement of any other type falls into none of the three totals.
            s.Opening = moves.Where(m => m.Type == "Açılış").Sum(m => m.Amount);
            s.CashIn = moves.Where(m => m.Type == "Giriş").Sum(m => m.Amount);
            s.CashOut = moves.Where(m => m.Type == "Çıkış").Sum(m => m.Amount);
            return s;
        }
    }
}
