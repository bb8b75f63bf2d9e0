/*
 * Holds the ordered SQL scripts that create the application's SQLite database and then extend it.
 * The first entry creates several tables: the single-row Company table (pinned by CHECK (Id = 1)
 * and seeded with that one row), customers, products, invoices with their lines, and a key/value
 * Settings table. Later entries add columns, rebuild Products, and add quotations with their
 * lines. Several entries read columns that an earlier entry added, so the list order is part of
 * the schema. For example, the tenth entry copies InvoiceTemplateEnabled from the ninth, and the
 * thirteenth reads StandardVatRate from the second.
 */
namespace ZugferdApp.Data;

/// <summary>
/// Forward-only schema migrations.
///
/// Each entry may contain several statements separated by `;`.
/// </summary>
static class Migrations
{
    /// <summary>
    /// Entries without a number comment still count by their position in the list. Entry 3 drops
    /// the two per-product VAT columns by copying every row, Ids included, into Products_New and
    /// renaming that table. It then recreates both indexes, because DROP TABLE also removes them.
    /// Entry 13 seeds DefaultVatPercent from StandardVatRate, then refills ReducedVatRates by
    /// Country, but only where that value is NULL or blank. For example, 'AT' gets '13;10', while
    /// 'DE' or any unlisted country gets '7'. Unlike InvoiceNumber, QuotationNumber is NOT NULL
    /// UNIQUE, so each quotation row needs its own distinct number.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        // 1 -----------------------------------------------------------------
        """
        CREATE TABLE Company (
            Id                  INTEGER PRIMARY KEY CHECK (Id = 1),
            Name                TEXT NOT NULL DEFAULT '',
            Street              TEXT NOT NULL DEFAULT '',
            HouseNumber         TEXT NOT NULL DEFAULT '',
            PostalCode          TEXT NOT NULL DEFAULT '',
            City                TEXT NOT NULL DEFAULT '',
            Country             TEXT NOT NULL DEFAULT 'DE',
            VatNumber           TEXT NULL,
            TaxNumber           TEXT NULL,
            Email               TEXT NULL,
            Phone               TEXT NULL,
            Website             TEXT NULL,
            BankName            TEXT NULL,
            Iban                TEXT NULL,
            Bic                 TEXT NULL,
            InvoiceNumberPrefix TEXT NOT NULL DEFAULT 'RE-',
            NextInvoiceNumber   INTEGER NOT NULL DEFAULT 1,
            NumberPadding       INTEGER NOT NULL DEFAULT 6,
            LogoPath            TEXT NULL,
            FooterText          TEXT NULL,
            SmallBusinessRule   INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE Customers (
            Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
            CustomerNumber          TEXT NOT NULL DEFAULT '',
            CompanyName             TEXT NOT NULL DEFAULT '',
            ContactPerson           TEXT NULL,
            Street                  TEXT NOT NULL DEFAULT '',
            PostalCode              TEXT NOT NULL DEFAULT '',
            City                    TEXT NOT NULL DEFAULT '',
            Country                 TEXT NOT NULL DEFAULT 'DE',
            VatNumber               TEXT NULL,
            Email                   TEXT NULL,
            Phone                   TEXT NULL,
            DefaultCurrency         TEXT NOT NULL DEFAULT 'EUR',
            DefaultPaymentTermDays  INTEGER NOT NULL DEFAULT 14
        );

        CREATE INDEX IX_Customers_CompanyName ON Customers (CompanyName);
        CREATE INDEX IX_Customers_CustomerNumber ON Customers (CustomerNumber);

        CREATE TABLE Products (
            Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            ProductCode         TEXT NOT NULL DEFAULT '',
            Name                TEXT NOT NULL DEFAULT '',
            Description         TEXT NULL,
            UnitCode            TEXT NOT NULL DEFAULT 'C62',
            DefaultUnitPrice    REAL NOT NULL DEFAULT 0,
            DefaultVatTreatment TEXT NOT NULL DEFAULT 'StandardRate'
        );

        CREATE INDEX IX_Products_Name ON Products (Name);
        CREATE INDEX IX_Products_ProductCode ON Products (ProductCode);

        -- Drafts and final invoices share one table, separated by Status: a draft becomes a
        -- final invoice in place, and copying it between two identical tables would only add
        -- a way for the two to disagree.
        CREATE TABLE Invoices (
            Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            Status              TEXT NOT NULL DEFAULT 'Draft',
            InvoiceNumber       TEXT NULL,
            InvoiceDate         TEXT NOT NULL,
            ServiceDateFrom     TEXT NOT NULL,
            ServiceDateTo       TEXT NULL,
            DueDateRule         TEXT NOT NULL DEFAULT 'Days14',
            DueDate             TEXT NOT NULL,
            Currency            TEXT NOT NULL DEFAULT 'EUR',
            Language            TEXT NOT NULL DEFAULT 'de',
            CustomerId          INTEGER NULL REFERENCES Customers (Id) ON DELETE SET NULL,
            SmallBusinessRule   INTEGER NOT NULL DEFAULT 0,

            SellerName          TEXT NOT NULL DEFAULT '',
            SellerContactPerson TEXT NULL,
            SellerStreet        TEXT NOT NULL DEFAULT '',
            SellerPostalCode    TEXT NOT NULL DEFAULT '',
            SellerCity          TEXT NOT NULL DEFAULT '',
            SellerCountry       TEXT NOT NULL DEFAULT 'DE',
            SellerVatNumber     TEXT NULL,
            SellerTaxNumber     TEXT NULL,
            SellerEmail         TEXT NULL,
            SellerPhone         TEXT NULL,

            BuyerName           TEXT NOT NULL DEFAULT '',
            BuyerContactPerson  TEXT NULL,
            BuyerStreet         TEXT NOT NULL DEFAULT '',
            BuyerPostalCode     TEXT NOT NULL DEFAULT '',
            BuyerCity           TEXT NOT NULL DEFAULT '',
            BuyerCountry        TEXT NOT NULL DEFAULT 'DE',
            BuyerVatNumber      TEXT NULL,
            BuyerEmail          TEXT NULL,
            BuyerPhone          TEXT NULL,

            CustomerReference   TEXT NULL,
            PurchaseOrderNumber TEXT NULL,
            ContractNumber      TEXT NULL,
            BuyerReference      TEXT NULL,
            InternalReference   TEXT NULL,
            Notes               TEXT NULL,

            BankName            TEXT NULL,
            Iban                TEXT NULL,
            Bic                 TEXT NULL,
            FooterText          TEXT NULL,
            LogoPath            TEXT NULL,

            CreatedUtc          TEXT NOT NULL,
            ModifiedUtc         TEXT NOT NULL,
            FinalisedUtc        TEXT NULL,
            GrandTotalAmount    REAL NOT NULL DEFAULT 0,
            PdfBytes            BLOB NULL,
            XmlBytes            BLOB NULL
        );

        -- Partial index: many drafts may have no number, but an issued number is unique.
        CREATE UNIQUE INDEX UX_Invoices_InvoiceNumber
            ON Invoices (InvoiceNumber) WHERE InvoiceNumber IS NOT NULL;

        CREATE INDEX IX_Invoices_Status ON Invoices (Status);
        CREATE INDEX IX_Invoices_InvoiceDate ON Invoices (InvoiceDate);
        CREATE INDEX IX_Invoices_BuyerName ON Invoices (BuyerName);

        CREATE TABLE InvoiceLines (
            Id              INTEGER PRIMARY KEY AUTOINCREMENT,
            InvoiceId       INTEGER NOT NULL REFERENCES Invoices (Id) ON DELETE CASCADE,
            Position        INTEGER NOT NULL,
            ProductId       INTEGER NULL,
            ProductCode     TEXT NULL,
            Name            TEXT NOT NULL DEFAULT '',
            Description     TEXT NULL,
            Quantity        REAL NOT NULL DEFAULT 0,
            UnitCode        TEXT NOT NULL DEFAULT 'C62',
            UnitPrice       REAL NOT NULL DEFAULT 0,
            DiscountPercent REAL NOT NULL DEFAULT 0,
            VatTreatment    TEXT NOT NULL DEFAULT 'StandardRate',
            ExemptionReason TEXT NULL
        );

        CREATE INDEX IX_InvoiceLines_InvoiceId ON InvoiceLines (InvoiceId);

        CREATE TABLE Settings (
            Key   TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );

        INSERT INTO Company (Id) VALUES (1);
        """,

        // 2 - statutory VAT rates -------------------------------------------
        """
        ALTER TABLE Company ADD COLUMN StandardVatRate REAL NOT NULL DEFAULT 19;
        ALTER TABLE Company ADD COLUMN ReducedVatRates TEXT NOT NULL DEFAULT '7';

        ALTER TABLE Products ADD COLUMN DefaultVatPercent REAL NOT NULL DEFAULT 0;

        ALTER TABLE InvoiceLines ADD COLUMN VatPercent REAL NOT NULL DEFAULT 0;

        -- Lines already issued at a taxed category were, by construction, at the old standard or
        -- reduced rate. Nothing has shipped, so this only tidies development databases.
        UPDATE InvoiceLines SET VatPercent = 19 WHERE VatTreatment = 'StandardRate';
        UPDATE InvoiceLines SET VatPercent = 7  WHERE VatTreatment = 'ReducedRate';
        """,

        // 3 - rebuild Products ----------------------------------------------
        // Rebuilds the table without the per-product VAT columns, keeping
        // every other column of the existing rows.
        """
        CREATE TABLE Products_New (
            Id               INTEGER PRIMARY KEY AUTOINCREMENT,
            ProductCode      TEXT NOT NULL DEFAULT '',
            Name             TEXT NOT NULL DEFAULT '',
            Description      TEXT NULL,
            UnitCode         TEXT NOT NULL DEFAULT 'C62',
            DefaultUnitPrice REAL NOT NULL DEFAULT 0
        );

        INSERT INTO Products_New (
            Id, ProductCode, Name, Description, UnitCode, DefaultUnitPrice)
        SELECT
            Id, ProductCode, Name, Description, UnitCode, DefaultUnitPrice
        FROM Products;

        DROP TABLE Products;
        ALTER TABLE Products_New RENAME TO Products;

        CREATE INDEX IX_Products_Name ON Products (Name);
        CREATE INDEX IX_Products_ProductCode ON Products (ProductCode);
        """,

        // 4 - free-text unit -------------------------------------------
        """
        ALTER TABLE Products ADD COLUMN CustomUnitName TEXT NULL;
        ALTER TABLE InvoiceLines ADD COLUMN CustomUnitName TEXT NULL;
        """,

        // 5 - customer house number ----------------------------------------------
        """
        ALTER TABLE Customers ADD COLUMN HouseNumber TEXT NOT NULL DEFAULT '';
        """,

        // 6 - optional invoice product type --------------------------------------
        """
        ALTER TABLE Products ADD COLUMN ProductType TEXT NOT NULL DEFAULT 'Item';
        """,

        // 7 - a customer may receive invoices electronically or on paper ---------
        """
        ALTER TABLE Customers ADD COLUMN ElectronicInvoice INTEGER NOT NULL DEFAULT 0;
        """,


        // 8 - optional product inventory tracking ---------------------------------
        """
        ALTER TABLE Products ADD COLUMN TrackInventory INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE Products ADD COLUMN OnHand REAL NOT NULL DEFAULT 0;
        ALTER TABLE Products ADD COLUMN LeadTimeDays INTEGER NOT NULL DEFAULT 1;
        """,
        """
        ALTER TABLE Company ADD COLUMN InvoiceTemplateEnabled INTEGER NOT NULL DEFAULT 1;
        """,
        """
        ALTER TABLE Company ADD COLUMN UseInvoiceTemplate INTEGER NOT NULL DEFAULT 1;
        UPDATE Company
        SET UseInvoiceTemplate = InvoiceTemplateEnabled;
        """,
        // 11 - separate unissued quotations -------------------------------------
        """
        CREATE TABLE Quotations (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            QuotationNumber TEXT NOT NULL UNIQUE,
            Status TEXT NOT NULL DEFAULT 'Draft',
            QuotationDate TEXT NOT NULL,
            ValidUntil TEXT NOT NULL,
            Currency TEXT NOT NULL DEFAULT 'EUR',
            CustomerId INTEGER NULL REFERENCES Customers(Id) ON DELETE SET NULL,
            SellerName TEXT NOT NULL DEFAULT '', SellerStreet TEXT NOT NULL DEFAULT '',
            SellerPostalCode TEXT NOT NULL DEFAULT '', SellerCity TEXT NOT NULL DEFAULT '', SellerCountry TEXT NOT NULL DEFAULT 'DE',
            BuyerName TEXT NOT NULL DEFAULT '', BuyerStreet TEXT NOT NULL DEFAULT '',
            BuyerPostalCode TEXT NOT NULL DEFAULT '', BuyerCity TEXT NOT NULL DEFAULT '', BuyerCountry TEXT NOT NULL DEFAULT 'DE',
            SmallBusinessRule INTEGER NOT NULL DEFAULT 0, Notes TEXT NULL, GrandTotalAmount REAL NOT NULL DEFAULT 0,
            CreatedInvoiceId INTEGER NULL REFERENCES Invoices(Id) ON DELETE SET NULL,
            CreatedUtc TEXT NOT NULL, ModifiedUtc TEXT NOT NULL
        );
        CREATE TABLE QuotationLines (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, QuotationId INTEGER NOT NULL REFERENCES Quotations(Id) ON DELETE CASCADE,
            Position INTEGER NOT NULL, ProductId INTEGER NULL, ProductCode TEXT NULL, Name TEXT NOT NULL DEFAULT '',
            Description TEXT NULL, Quantity REAL NOT NULL DEFAULT 0, UnitCode TEXT NOT NULL DEFAULT 'C62',
            CustomUnitName TEXT NULL, UnitPrice REAL NOT NULL DEFAULT 0, DiscountPercent REAL NOT NULL DEFAULT 0,
            VatTreatment TEXT NOT NULL DEFAULT 'StandardRate', VatPercent REAL NOT NULL DEFAULT 0, ExemptionReason TEXT NULL
        );
        CREATE INDEX IX_QuotationLines_QuotationId ON QuotationLines(QuotationId);
        CREATE INDEX IX_Quotations_Date ON Quotations(QuotationDate);
        """,
        """
        ALTER TABLE Company ADD COLUMN PrintPaymentQrCode INTEGER NOT NULL DEFAULT 1;
        """,
        """
        ALTER TABLE Company ADD COLUMN DefaultVatTreatment TEXT NOT NULL DEFAULT 'StandardRate';
        ALTER TABLE Company ADD COLUMN DefaultVatPercent REAL NOT NULL DEFAULT 19;
        UPDATE Company
        SET DefaultVatPercent = StandardVatRate;

        -- Earlier company setup code cleared ReducedVatRates whenever it saved. Restore the
        -- normal country defaults only for those accidentally empty values.
        UPDATE Company
        SET ReducedVatRates = CASE Country
            WHEN 'FR' THEN '10;5.5;2.1'
            WHEN 'AT' THEN '13;10'
            WHEN 'BE' THEN '12;6'
            WHEN 'NL' THEN '9'
            WHEN 'LU' THEN '14;8;3'
            WHEN 'IT' THEN '10;5;4'
            WHEN 'ES' THEN '10;4'
            WHEN 'PL' THEN '8;5'
            WHEN 'CH' THEN '3.8;2.6'
            ELSE '7'
        END
        WHERE ReducedVatRates IS NULL OR TRIM(ReducedVatRates) = '';
        """,
        """
        ALTER TABLE Customers
        ADD COLUMN EarlyPaymentDiscountPercent REAL NOT NULL DEFAULT 0;
        """,
        """
        ALTER TABLE Customers
        ADD COLUMN EarlyPaymentDiscountDays INTEGER NOT NULL DEFAULT 10;

        ALTER TABLE Invoices
        ADD COLUMN EarlyPaymentDiscountPercent REAL NOT NULL DEFAULT 0;

        ALTER TABLE Invoices
        ADD COLUMN EarlyPaymentDiscountDays INTEGER NOT NULL DEFAULT 0;
        """,
        """
        ALTER TABLE InvoiceLines ADD COLUMN LineType TEXT NOT NULL DEFAULT 'Item';
        ALTER TABLE QuotationLines ADD COLUMN LineType TEXT NOT NULL DEFAULT 'Item';
        """,
    ];
}
