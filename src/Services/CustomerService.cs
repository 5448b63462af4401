/*
 * Looks up, saves and deletes customers. Search loads every customer with the count and total of
 * their status-1 orders, then filters them in memory with TextSearch, so the matching rules are
 * applied in C# rather than in SQL. Names are trimmed and upper-cased with Turkish rules on every
 * save. Phone lookup compares only the last ten digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Müşteri defteri.</summary>
    public static class CustomerService
    {
        /// <summary>Ad, telefon veya adreste Türkçe-duyarlı arama; kapanmış sipariş sayısı ve toplamı ile.</summary>
        public static List<Customer> Search(string q)
        {
            // Only status-1 orders feed the count and the sum. Customers with no such order get 0
            // through the LEFT JOIN and ISNULL.
            return Db.Query<Customer>(@"SELECT c.*, ISNULL(x.Cnt,0) AS OrderCount, ISNULL(x.Spent,0) AS TotalSpent FROM Customers c
                LEFT JOIN (SELECT CustomerId, COUNT(*) AS Cnt, SUM(Total) AS Spent FROM vOrders WHERE Status=1 GROUP BY CustomerId) x ON x.CustomerId=c.Id
                ORDER BY c.Name", null)
                .Where(c => TextSearch.MatchFields(q, c.Name, c.Phone, c.Address)).ToList();
        }

        public static int Save(Customer c) => Db.Tx(s => Save(s, c));

        /// <summary>
        /// Takes a session so that callers can save a customer inside their own transaction. No
        /// sync topic is touched here.
        /// </summary>
        public static int Save(DbSession s, Customer c)
        {
            c.Name = NameCase(c.Name);
            var args = new { c.Id, c.Name, c.Phone, c.Address, c.AddressNote, c.Note };
            if (c.Id == 0)
                c.Id = s.Scalar<int>("INSERT INTO Customers(Name, Phone, Address, AddressNote, Note) OUTPUT INSERTED.Id VALUES(@Name,@Phone,@Address,@AddressNote,@Note)", args);
            else
                s.Exec("UPDATE Customers SET Name=@Name, Phone=@Phone, Address=@Address, AddressNote=@AddressNote, Note=@Note WHERE Id=@Id", args);
            return c.Id;
        }

        /// <summary>En yeni sipariş başta.</summary>
        public static List<Order> History(int customerId) =>
            Db.Query<Order>("SELECT * FROM vOrders WHERE CustomerId=@customerId AND Status<>3 ORDER BY Id DESC", new { customerId });

        /// <summary>Sipariş geçmişi olan müşteri silinmez.</summary>
        public static bool Delete(int id) =>
            Db.Exec("DELETE FROM Customers WHERE Id=@id AND NOT EXISTS(SELECT 1 FROM Orders WHERE CustomerId=@id)", new { id }) > 0;

        /// <summary>Telefonun rakamları (son 10 hane) eşleşen en son müşteri.</summary>
        public static Customer FindByPhone(string phone)
        {
            // Non-digits are dropped and only the last 10 digits are kept. For example, "0 (212)
            // 555-12-34" becomes 02125551234, which has 11 digits and is cut to 2125551234. The
            // SQL strips spaces, dashes and parentheses from the stored number the same way.
            string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return null;
            if (digits.Length > 10) digits = digits.Substring(digits.Length - 10);
            return Db.First<Customer>(@"SELECT TOP 1 * FROM Customers
                WHERE RIGHT(REPLACE(REPLACE(REPLACE(REPLACE(Phone,' ',''),'-',''),'(',''),')',''), 10)=@digits ORDER BY Id DESC", new { digits });
        }

        /// <summary>Müşteri adları Türkçe büyük harfle saklanır.</summary>
        public static string NameCase(string name) => name?.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
    }
}
