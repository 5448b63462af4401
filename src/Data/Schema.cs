/*
 * Creates and upgrades the application's SQL Server database, and fills a fresh one with starter
 * data. EnsureDatabase works against master and creates the configured database only when it is
 * missing. EnsureSchema then opens a session through Db, runs the guarded DDL statements in array
 * order and rebuilds the vOrders view. When the Roles table is empty it seeds roles, users,
 * tables, menu, settings, integrations and sync versions. Last, it applies a one-time uppercasing
 * of names, marked in Settings; the SyncVersion rows use the topic keys from Topics.
 */
using System;

namespace TorraLia.Data
{
    public static class Schema
    {
        /// <summary>
        /// Written to Settings as SchemaVersion only when that key is absent, so raising it later
        /// leaves the stored value of an existing database unchanged.
        /// </summary>
        public const int Version = 1;

        public static void EnsureDatabase(AppConfig cfg)
        {
            // The connection targets master because the application database may not exist yet and
            // so cannot be opened.
            using (var con = new System.Data.SqlClient.SqlConnection(cfg.BuildConnectionString("master")))
            {
                con.Open();
                // CREATE DATABASE takes no parameter for the name, so the name is placed in
                // brackets with each ] doubled; for example a]b becomes [a]]b]. The DB_ID
                // existence check uses the @db parameter instead.
                using (var cmd = new System.Data.SqlClient.SqlCommand("IF DB_ID(@db) IS NULL CREATE DATABASE [" + cfg.Database.Replace("]", "]]") + "]", con))
                {
                    cmd.Parameters.AddWithValue("@db", cfg.Database);
                    // Creating a database can outlast the default 30-second command timeout, so
                    // this command gets 120 seconds.
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs in array order, so each table with REFERENCES follows the table it points to: Roles
        /// before Users, Areas before DiningTables, Categories before Products, Orders before
        /// OrderItems and Payments, and Products before StockMovements. Every statement checks for
        /// existence first. The filtered unique index UX_Orders_Platform lets a platform order id
        /// be stored only once per platform, while any number of orders with a null PlatformOrderId
        /// are allowed.
        /// </summary>
        static readonly string[] Ddl = new[]
        {
            @"IF OBJECT_ID('Settings') IS NULL CREATE TABLE Settings(K NVARCHAR(100) NOT NULL PRIMARY KEY, V NVARCHAR(MAX) NULL)",

            @"IF OBJECT_ID('SyncVersion') IS NULL CREATE TABLE SyncVersion(Topic NVARCHAR(50) NOT NULL PRIMARY KEY, Version BIGINT NOT NULL DEFAULT 0, UpdatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('Roles') IS NULL CREATE TABLE Roles(Id INT IDENTITY PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Permissions NVARCHAR(MAX) NOT NULL DEFAULT '', IsSystem BIT NOT NULL DEFAULT 0)",

            @"IF OBJECT_ID('Users') IS NULL CREATE TABLE Users(Id INT IDENTITY PRIMARY KEY, FullName NVARCHAR(100) NOT NULL, Username NVARCHAR(50) NOT NULL UNIQUE,
    PasswordHash NVARCHAR(200) NOT NULL, Pin NVARCHAR(100) NULL, RoleId INT NOT NULL REFERENCES Roles(Id), IsActive BIT NOT NULL DEFAULT 1,
    Color NVARCHAR(10) NULL, Phone NVARCHAR(30) NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('Areas') IS NULL CREATE TABLE Areas(Id INT IDENTITY PRIMARY KEY, Name NVARCHAR(50) NOT NULL, SortOrder INT NOT NULL DEFAULT 0)",

            @"IF OBJECT_ID('DiningTables') IS NULL CREATE TABLE DiningTables(Id INT IDENTITY PRIMARY KEY, AreaId INT NOT NULL REFERENCES Areas(Id), Name NVARCHAR(30) NOT NULL,
    Capacity INT NOT NULL DEFAULT 4, SortOrder INT NOT NULL DEFAULT 0, IsActive BIT NOT NULL DEFAULT 1)",

            @"IF OBJECT_ID('Categories') IS NULL CREATE TABLE Categories(Id INT IDENTITY PRIMARY KEY, Name NVARCHAR(60) NOT NULL, Color NVARCHAR(10) NULL,
    SortOrder INT NOT NULL DEFAULT 0, IsActive BIT NOT NULL DEFAULT 1, Icon NVARCHAR(10) NULL)",

            @"IF OBJECT_ID('Products') IS NULL CREATE TABLE Products(Id INT IDENTITY PRIMARY KEY, CategoryId INT NOT NULL REFERENCES Categories(Id), Name NVARCHAR(150) NOT NULL,
    Price DECIMAL(18,2) NOT NULL DEFAULT 0, VatRate DECIMAL(5,2) NOT NULL DEFAULT 10, Barcode NVARCHAR(50) NULL, TrackStock BIT NOT NULL DEFAULT 0,
    StockQty DECIMAL(18,3) NOT NULL DEFAULT 0, CriticalStock DECIMAL(18,3) NOT NULL DEFAULT 0, Unit NVARCHAR(20) NOT NULL DEFAULT N'Adet', Color NVARCHAR(10) NULL,
    IsActive BIT NOT NULL DEFAULT 1, SendToKitchen BIT NOT NULL DEFAULT 1, SortOrder INT NOT NULL DEFAULT 0, CostPrice DECIMAL(18,2) NOT NULL DEFAULT 0, Description NVARCHAR(500) NULL)",

            @"IF OBJECT_ID('Customers') IS NULL CREATE TABLE Customers(Id INT IDENTITY PRIMARY KEY, Name NVARCHAR(100) NOT NULL, Phone NVARCHAR(30) NULL, Address NVARCHAR(500) NULL,
    AddressNote NVARCHAR(300) NULL, Note NVARCHAR(500) NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('Orders') IS NULL CREATE TABLE Orders(Id INT IDENTITY PRIMARY KEY, OrderNo INT NOT NULL, OrderType TINYINT NOT NULL, TableId INT NULL, CustomerId INT NULL,
    WaiterId INT NULL, Status TINYINT NOT NULL DEFAULT 0, Platform NVARCHAR(30) NULL, PlatformOrderId NVARCHAR(100) NULL, DeliveryStatus TINYINT NOT NULL DEFAULT 0,
    CourierId INT NULL, CustomerName NVARCHAR(100) NULL, Phone NVARCHAR(30) NULL, DeliveryAddress NVARCHAR(500) NULL, Note NVARCHAR(500) NULL,
    GuestCount INT NOT NULL DEFAULT 0, Discount DECIMAL(18,2) NOT NULL DEFAULT 0, BillRequested BIT NOT NULL DEFAULT 0, IsPrepaid BIT NOT NULL DEFAULT 0,
    PaymentHint NVARCHAR(50) NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE(), ClosedAt DATETIME NULL, DispatchedAt DATETIME NULL, DeliveredAt DATETIME NULL,
    CreatedBy INT NOT NULL DEFAULT 0)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_Orders_Status') CREATE INDEX IX_Orders_Status ON Orders(Status, TableId)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_Orders_Created') CREATE INDEX IX_Orders_Created ON Orders(CreatedAt)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='UX_Orders_Platform') CREATE UNIQUE INDEX UX_Orders_Platform ON Orders(Platform, PlatformOrderId) WHERE PlatformOrderId IS NOT NULL",

            @"IF OBJECT_ID('OrderItems') IS NULL CREATE TABLE OrderItems(Id INT IDENTITY PRIMARY KEY, OrderId INT NOT NULL REFERENCES Orders(Id), ProductId INT NOT NULL,
    ProductName NVARCHAR(150) NOT NULL, Quantity DECIMAL(18,3) NOT NULL, UnitPrice DECIMAL(18,2) NOT NULL, VatRate DECIMAL(5,2) NOT NULL DEFAULT 0,
    Note NVARCHAR(300) NULL, Status TINYINT NOT NULL DEFAULT 0, SentAt DATETIME NULL, ReadyAt DATETIME NULL, WaiterId INT NULL,
    PaidQty DECIMAL(18,3) NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETDATE(), CancelReason NVARCHAR(200) NULL, CancelledBy INT NULL,
    SendToKitchen BIT NOT NULL DEFAULT 1, IsComplimentary BIT NOT NULL DEFAULT 0)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_OrderItems_Order') CREATE INDEX IX_OrderItems_Order ON OrderItems(OrderId)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_OrderItems_Status') CREATE INDEX IX_OrderItems_Status ON OrderItems(Status)",

            @"IF OBJECT_ID('Payments') IS NULL CREATE TABLE Payments(Id INT IDENTITY PRIMARY KEY, OrderId INT NOT NULL REFERENCES Orders(Id), Amount DECIMAL(18,2) NOT NULL,
    Method NVARCHAR(30) NOT NULL, UserId INT NOT NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE(), Note NVARCHAR(200) NULL)",
            @"IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_Payments_Order') CREATE INDEX IX_Payments_Order ON Payments(OrderId)",

            @"IF OBJECT_ID('StockMovements') IS NULL CREATE TABLE StockMovements(Id INT IDENTITY PRIMARY KEY, ProductId INT NOT NULL REFERENCES Products(Id), Quantity DECIMAL(18,3) NOT NULL,
    Type NVARCHAR(20) NOT NULL, Note NVARCHAR(300) NULL, UserId INT NOT NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE(), OrderId INT NULL)",

            @"IF OBJECT_ID('CashMovements') IS NULL CREATE TABLE CashMovements(Id INT IDENTITY PRIMARY KEY, Type NVARCHAR(10) NOT NULL, Amount DECIMAL(18,2) NOT NULL,
    Description NVARCHAR(300) NULL, UserId INT NOT NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('Reservations') IS NULL CREATE TABLE Reservations(Id INT IDENTITY PRIMARY KEY, TableId INT NULL, CustomerName NVARCHAR(100) NOT NULL, Phone NVARCHAR(30) NULL,
    ReservedAt DATETIME NOT NULL, GuestCount INT NOT NULL DEFAULT 2, Note NVARCHAR(300) NULL, Status TINYINT NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('Integrations') IS NULL CREATE TABLE Integrations(Id INT IDENTITY PRIMARY KEY, Platform NVARCHAR(30) NOT NULL UNIQUE, IsEnabled BIT NOT NULL DEFAULT 0,
    SimulationMode BIT NOT NULL DEFAULT 1, AutoAccept BIT NOT NULL DEFAULT 0, BaseUrl NVARCHAR(300) NULL, ApiKey NVARCHAR(500) NULL, ApiSecret NVARCHAR(500) NULL,
    RestaurantId NVARCHAR(100) NULL, PollSeconds INT NOT NULL DEFAULT 30, LastSync DATETIME NULL, LastError NVARCHAR(1000) NULL)",

            @"IF OBJECT_ID('Notifications') IS NULL CREATE TABLE Notifications(Id INT IDENTITY PRIMARY KEY, TargetRole NVARCHAR(50) NULL, TargetUserId INT NULL,
    Title NVARCHAR(100) NULL, Message NVARCHAR(500) NULL, Kind NVARCHAR(20) NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())",

            @"IF OBJECT_ID('ActivityLog') IS NULL CREATE TABLE ActivityLog(Id INT IDENTITY PRIMARY KEY, UserId INT NULL, Action NVARCHAR(100) NOT NULL, Detail NVARCHAR(1000) NULL,
    Terminal NVARCHAR(50) NULL, CreatedAt DATETIME NOT NULL DEFAULT GETDATE())"
        };

        /// <summary>
        /// LEFT JOINs add the table, waiter and courier names, so orders with no table, waiter or
        /// courier still appear with null names. Total sums Quantity × UnitPrice over items whose
        /// status is not 9 (ItemStatus.Iptal) and that are not complimentary, then subtracts
        /// Discount. For example, 2 × 90 and 1 × 320 plus a cancelled 1 × 140 with Discount 50 give
        /// 180 + 320 − 50 = 450. With no counted items, Total is 0 − Discount. Paid is the sum of
        /// Payments.Amount, or 0 when there are none. VAT is not added.
        /// </summary>
        private const string ViewOrders = @"
CREATE VIEW vOrders AS
SELECT o.Id, o.OrderNo, o.OrderType, o.TableId, o.CustomerId, o.WaiterId, o.Status, o.Platform, o.PlatformOrderId, o.DeliveryStatus, o.CourierId,
       o.CustomerName, o.Phone, o.DeliveryAddress, o.Note, o.GuestCount, o.Discount, o.BillRequested, o.IsPrepaid, o.PaymentHint,
       o.CreatedAt, o.ClosedAt, o.DispatchedAt, o.DeliveredAt, o.CreatedBy,
       t.Name AS TableName, w.FullName AS WaiterName, k.FullName AS CourierName,
       ISNULL((SELECT SUM(i.Quantity * i.UnitPrice) FROM OrderItems i WHERE i.OrderId = o.Id AND i.Status <> 9 AND i.IsComplimentary = 0), 0) - o.Discount AS Total,
       ISNULL((SELECT SUM(p.Amount) FROM Payments p WHERE p.OrderId = o.Id), 0) AS Paid
FROM Orders o
LEFT JOIN DiningTables t ON t.Id = o.TableId
LEFT JOIN Users w ON w.Id = o.WaiterId
LEFT JOIN Users k ON k.Id = o.CourierId";

        /// <summary>
        /// Each step is either guarded or rebuilt, so calling this again on a finished database
        /// changes nothing except recreating the view.
        /// </summary>
        public static void EnsureSchema()
        {
            using (var s = Db.Open())
            {
                // A table that already exists is skipped whole, so a column added to its CREATE
                // text reaches only newly created databases.
                foreach (var sql in Ddl) s.Exec(sql);

                // The view is dropped and recreated on every run so that edits to ViewOrders reach
                // existing databases. CREATE VIEW must start its own batch, which is why it gets a
                // separate Exec.
                s.Exec("IF OBJECT_ID('vOrders') IS NOT NULL DROP VIEW vOrders");
                s.Exec(ViewOrders);

                // Seeding depends only on Roles being empty, so a database that has roles but
                // lacks other seed rows is not topped up. Seed is handed to Db.Tx, which supplies
                // the DbSession it uses instead of s.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Roles") == 0)
                    Db.Tx(Seed);

                // A one-time conversion keyed by the UpperNames setting: it uppercases stored
                // customer names in Customers, Orders and Reservations, then writes the marker so
                // it does not run again. On a fresh database it runs right after seeding, over
                // empty tables, and only writes the marker.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Settings WHERE K='UpperNames'") == 0)
                {
                    // The Turkish collation makes UPPER follow Turkish casing, so a dotted i
                    // becomes İ rather than I.
                    s.Exec("UPDATE Customers SET Name = UPPER(Name COLLATE Turkish_CI_AS)");
                    s.Exec("UPDATE Orders SET CustomerName = UPPER(CustomerName COLLATE Turkish_CI_AS) WHERE CustomerName IS NOT NULL");
                    s.Exec("UPDATE Reservations SET CustomerName = UPPER(CustomerName COLLATE Turkish_CI_AS)");
                    s.Exec("INSERT INTO Settings(K,V) VALUES('UpperNames','1')");
                }
                // Version is passed as text because Settings.V is NVARCHAR, and an existing
                // SchemaVersion row is never overwritten.
                s.Exec("IF NOT EXISTS(SELECT 1 FROM Settings WHERE K='SchemaVersion') INSERT INTO Settings(K,V) VALUES('SchemaVersion',@v)", x => x.Text(Version.ToString()));
            }
        }

        /// <summary>
        /// The local functions below share the session s, and each returns the generated id that
        /// later inserts need: role ids go into users, area ids into tables and category ids into
        /// products. The calls must therefore keep this order.
        /// </summary>
        private static void Seed(DbSession s)
        {
            // OUTPUT INSERTED.Id returns the new identity from the same statement, and each seeded
            // role is marked IsSystem = 1.
            int Role(string name, string perms)
                => s.Scalar<int>("INSERT INTO Roles(Name, Permissions, IsSystem) OUTPUT INSERTED.Id VALUES(@name, @perms, 1)", x => x.Text(name).Text(perms));

            // Only this role receives Perm.AllKeys; each of the others gets its listed permission
            // keys combined through Perm.Join.
            int adminR = Role("Yönetici", Services.Perm.AllKeys);
            int mudurR = Role("Müdür", Services.Perm.Join(new[] { "masa_siparis", "paket_siparis", "odeme_al", "indirim", "urun_iptal", "ikram",
                "siparis_iptal", "masa_aktar", "masa_birlestir", "diger_garson_masalari", "adisyon_yazdir", "mutfak_ekrani",
                "kurye_yonet", "online_siparis", "rezervasyon", "musteriler", "urun_yonetimi", "stok_yonetimi", "kasa_islemleri", "raporlar" }));
            int kasiyerR = Role("Kasiyer", Services.Perm.Join(new[] { "masa_siparis", "paket_siparis", "odeme_al", "indirim", "masa_aktar", "masa_birlestir",
                "diger_garson_masalari", "adisyon_yazdir", "kurye_yonet", "online_siparis", "rezervasyon", "musteriler", "kasa_islemleri" }));
            int garsonR = Role("Garson", Services.Perm.Join(new[] { "masa_siparis", "masa_aktar", "adisyon_yazdir", "rezervasyon" }));
            int mutfakR = Role("Mutfak", Services.Perm.Join(new[] { "mutfak_ekrani" }));
            int kuryeR = Role("Kurye", Services.Perm.Join(new[] { "kurye_ekrani" }));

            // The password and PIN pass through the Services.Security hash functions, and only
            // their results are inserted. Username is UNIQUE in Users, so seeding two users with
            // the same username makes an insert fail. Phone defaults to null.
            void User(string name, string uname, string pw, string pin, int role, string color, string phone = null)
                => s.Exec(@"INSERT INTO Users(FullName, Username, PasswordHash, Pin, RoleId, Color, Phone) VALUES(@name,@uname,@pw,@pin,@role,@color,@phone)",
                    x => x.Text(name).Text(uname).Text(Services.Security.HashPassword(pw)).Text(Services.Security.HashPin(pin)).Int(role).Text(color).Text(phone));
            User("Sistem Yöneticisi", "admin", "admin", "1234", adminR, "#6366F1");
            User("Ayşe Kaya", "kasa", "1111", "1111", kasiyerR, "#0EA5E9");
            User("Mehmet Demir", "garson1", "2222", "2222", garsonR, "#F97316");
            User("Zeynep Arslan", "garson2", "3333", "3333", garsonR, "#EC4899");
            User("Usta Hasan", "mutfak", "4444", "4444", mutfakR, "#EF4444");
            User("Ali Kurye", "kurye1", "5555", "5555", kuryeR, "#22C55E", "0555 000 00 01");
            User("Veli Kurye", "kurye2", "6666", "6666", kuryeR, "#14B8A6", "0555 000 00 02");
            User("Can Yıldız", "mudur", "7777", "7777", mudurR, "#8B5CF6");

            // Area returns the new area id. Tables inserts count tables for one area, each named
            // prefix plus a 1-based number, with SortOrder equal to that number.
            int Area(string name, int order) => s.Scalar<int>("INSERT INTO Areas(Name, SortOrder) OUTPUT INSERTED.Id VALUES(@name,@order)", x => x.Text(name).Int(order));
            // For example, Tables(area1, "S-", 16, 4) inserts S-1 through S-16 with capacity 4 and
            // sort orders 1 to 16.
            void Tables(int area, string prefix, int count, int cap)
            {
                for (int i = 1; i <= count; i++)
                    s.Exec("INSERT INTO DiningTables(AreaId, Name, Capacity, SortOrder) VALUES(@area,@name,@cap,@i)", x => x.Int(area).Text(prefix + i).Int(cap).Int(i));
            }
            // Returns the new category id so that products can reference it.
            int Cat(string name, string color, int order, string icon) => s.Scalar<int>("INSERT INTO Categories(Name, Color, SortOrder, Icon) OUTPUT INSERTED.Id VALUES(@name,@color,@order,@icon)", x => x.Text(name).Text(color).Int(order).Text(icon));

            // Prod captures this counter and increments it inside its parameter chain before the
            // barcode text is built. The first product therefore gets SortOrder 1, and its barcode
            // uses that same number. The count runs across all categories and does not restart for
            // each one.
            int productOrder = 0;
            // Critical stock is 10 only for stock-tracked products and 0 for the rest.
            // Stock-tracked products get a barcode of "869" followed by 1000000 + productOrder×37. For
            // example, with productOrder = 36 that is 869 followed by 1001332. Other products get a null
            // barcode.
            void Prod(int cat, string name, decimal price, decimal vat = 10, bool stock = false, decimal qty = 0, bool kitchen = true, decimal cost = 0)
                => s.Exec(@"INSERT INTO Products(CategoryId, Name, Price, VatRate, TrackStock, StockQty, CriticalStock, SendToKitchen, SortOrder, CostPrice, Barcode)
                         VALUES(@cat,@name,@price,@vat,@stock,@qty,@crit,@kitchen,@o,@cost,@barcode)",
                    x => x.Int(cat).Text(name).Money(price).Money(vat).Bool(stock).Money(qty).Money(stock ? 10 : 0).Bool(kitchen).Int(++productOrder).Money(cost).Text(stock ? "869" + (1000000 + productOrder * 37) : null));

            // 37 tables in all: 16 + 10 + 8 + 3.
            int area1 = Area("Salon", 1), area2 = Area("Bahçe", 2), area3 = Area("Teras", 3), area4 = Area("VIP", 4);
            Tables(area1, "S-", 16, 4);
            Tables(area2, "B-", 10, 6);
            Tables(area3, "T-", 8, 4);
            Tables(area4, "VIP-", 3, 10);

            // From here the food categories take product numbers 1 to 30, cold drinks 31 to 38 and
            // hot drinks 39 to 43.
            productOrder = 0;
            int cBasla = Cat("Başlangıçlar", "#F59E0B", 1, "E8EC");
            Prod(cBasla, "Mercimek Çorbası", 90, 10); Prod(cBasla, "Ezogelin Çorbası", 90, 10); Prod(cBasla, "Humus", 120, 10);
            Prod(cBasla, "Sigara Böreği", 140, 10); Prod(cBasla, "Patates Kızartması", 110, 10); Prod(cBasla, "Soğan Halkası", 120, 10);

            int cAna = Cat("Ana Yemekler", "#EF4444", 2, "ED56");
            Prod(cAna, "Izgara Köfte", 320, 10); Prod(cAna, "Tavuk Şiş", 290, 10); Prod(cAna, "Adana Kebap", 380, 10);
            Prod(cAna, "Kuzu Pirzola", 520, 10); Prod(cAna, "Bonfile", 640, 10); Prod(cAna, "Tavuk Kanat", 280, 10); Prod(cAna, "Karışık Izgara", 690, 10);

            int cPizza = Cat("Pizzalar", "#F97316", 3, "ED56");
            Prod(cPizza, "Margarita Pizza", 260, 10); Prod(cPizza, "Karışık Pizza", 320, 10); Prod(cPizza, "Sucuklu Pizza", 300, 10); Prod(cPizza, "Ton Balıklı Pizza", 330, 10);

            int cBurger = Cat("Burgerler", "#A16207", 4, "ED56");
            Prod(cBurger, "Klasik Burger", 280, 10); Prod(cBurger, "Cheeseburger", 300, 10); Prod(cBurger, "Tavuk Burger", 250, 10); Prod(cBurger, "Mantarlı Burger", 320, 10);

            int cSal = Cat("Salatalar", "#22C55E", 5, "E8EC");
            Prod(cSal, "Sezar Salata", 210, 10); Prod(cSal, "Çoban Salata", 120, 10); Prod(cSal, "Ton Balıklı Salata", 240, 10); Prod(cSal, "Akdeniz Salata", 190, 10);

            int cTatli = Cat("Tatlılar", "#EC4899", 6, "E8EC");
            Prod(cTatli, "Künefe", 180, 10); Prod(cTatli, "Sütlaç", 110, 10); Prod(cTatli, "Baklava (4 dilim)", 200, 10); Prod(cTatli, "Cheesecake", 170, 10); Prod(cTatli, "Sufle", 160, 10);

            int cSogukH = Cat("Soğuk İçecekler", "#0EA5E9", 7, "E8EC");
            // Only the cold drinks are seeded as stock-tracked, and none of them goes to the
            // kitchen. Kola is product 31, so its barcode is 869 followed by 1000000 + 31 × 37 =
            // 1001147. Ice Tea starts with 8 in stock, which is less than its critical stock of
            // 10.
            Prod(cSogukH, "Kola", 60, 20, true, 120, false, 25); Prod(cSogukH, "Kola Zero", 60, 20, true, 80, false, 25); Prod(cSogukH, "Gazoz", 55, 20, true, 60, false, 20);
            Prod(cSogukH, "Ayran", 40, 10, true, 150, false, 12); Prod(cSogukH, "Su 0.5L", 20, 10, true, 300, false, 5); Prod(cSogukH, "Maden Suyu", 35, 10, true, 100, false, 10);
            Prod(cSogukH, "Meyve Suyu", 50, 20, true, 70, false, 18); Prod(cSogukH, "Ice Tea", 60, 20, true, 8, false, 22);

            int cSicak = Cat("Sıcak İçecekler", "#8B5CF6", 8, "E8EC");
            // The stock arguments are written out at their default values only so that kitchen can
            // be set to false by position. The hot drinks are therefore not stock-tracked and keep
            // a cost price of 0.
            Prod(cSicak, "Çay", 25, 10, false, 0, false); Prod(cSicak, "Türk Kahvesi", 70, 10, false, 0, false); Prod(cSicak, "Latte", 90, 10, false, 0, false); Prod(cSicak, "Americano", 85, 10, false, 0, false); Prod(cSicak, "Sıcak Çikolata", 95, 10, false, 0, false);

            // Settings
            void Set(string k, string v) => s.Exec("INSERT INTO Settings(K,V) VALUES(@k,@v)", x => x.Text(k).Text(v));
            // Every setting is stored as text, flags such as "false" and numbers such as "0"
            // included.
            Set("RestaurantName", "TorraLia Restoran");
            Set("RestaurantAddress", "Atatürk Cad. No:1 İstanbul");
            Set("RestaurantPhone", "0212 000 00 00");
            Set("TaxInfo", "Vergi Dairesi / No");
            Set("ReceiptFooter", "Bizi tercih ettiğiniz için teşekkür ederiz!");
            Set("ReceiptPrinter", "");
            Set("KitchenPrinter", "");
            Set("AutoPrintKitchen", "false");
            Set("AutoPrintReceipt", "false");
            Set("ServiceChargePercent", "0");
            Set("DeliveryFee", "0");
            // The cancel reasons are a single string with five entries separated by |.
            Set("CancelReasons", "Müşteri vazgeçti|Yanlış sipariş|Ürün bitti|Geç kaldı|Zayi / Fire");

            // Adds one row per platform, disabled and in simulation mode, with its default base
            // URL from PlatformCatalog. Platform is UNIQUE, so a repeated name here would make the
            // insert fail.
            foreach (var p in new[] { "Yemeksepeti", "Getir Yemek", "Trendyol Yemek", "Migros Yemek" })
                s.Exec("INSERT INTO Integrations(Platform, IsEnabled, SimulationMode, BaseUrl) VALUES(@p, 0, 1, @url)",
                    x => x.Text(p).Text(Services.Integrations.PlatformCatalog.DefaultBaseUrl(p)));

            // Each topic starts at version 1. A topic added to Topics must also be listed here to
            // get a row in new databases, because existing databases are never reseeded.
            foreach (var t in new[] { Topics.Tables, Topics.Orders, Topics.Kitchen, Topics.Delivery, Topics.Online, Topics.Products, Topics.Stock, Topics.Settings, Topics.Users, Topics.Reservations })
                s.Exec("INSERT INTO SyncVersion(Topic, Version) VALUES(@t, 1)", x => x.Text(t));
        }
    }

    /// <summary>
    /// These keys are stored in SyncVersion.Topic, an NVARCHAR(50) primary key, so each must be
    /// distinct and at most 50 characters long.
    /// </summary>
    public static class Topics
    {
        public const string Tables = "tables";
        public const string Orders = "orders";
        public const string Kitchen = "kitchen";
        public const string Delivery = "delivery";
        public const string Online = "online";
        public const string Products = "products";
        public const string Stock = "stock";
        public const string Settings = "settings";
        public const string Users = "users";
        public const string Reservations = "reservations";
    }
}
