/*
 * Stores invoices and their lines in SQLite and stops a finalised invoice from being saved as a
 * draft again or deleted as a draft. Each public method opens its own connection from the shared
 * Database. Each method that writes puts all its steps in one transaction, so the invoice row, its
 * lines and the company counter change together or not at all. SaveDraft and Finalise both run
 * GuardNotFinal and then Write, which inserts or updates the invoice row and then rewrites all of
 * its lines; Finalise also stamps the invoice as final and moves the company's next invoice number
 * on. Reads map rows back by column name through ReadInvoices and ReadLines, and Search leaves the
 * stored PDF and XML out.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Numbering;

namespace ZugferdApp.Data;

public sealed class InvoiceRepository
{
    /// <summary>
    /// Only the factory for connections is kept; no connection or transaction outlives a single
    /// method call.
    /// </summary>
    private readonly Database _database;

    public InvoiceRepository(Database database) => _database = database;

    /// <summary>
    /// Returns the invoice's Id, which is newly assigned by Write when the invoice had Id 0 and
    /// unchanged otherwise.
    /// </summary>
    public long SaveDraft(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // The in-memory status is checked first, before any database work; the stored status is
        // checked again below, because an object still marked Draft may belong to a row that was
        // finalised meanwhile.
        if (invoice.Status == InvoiceStatus.Final)
        {
            throw new InvoiceIsFinalException("A finalised invoice cannot be saved as a draft.");
        }

        using var connection = _database.Open();
        // If GuardNotFinal or Write throws, the transaction is disposed without Commit and rolled
        // back, so neither the invoice row nor its lines change.
        using var transaction = connection.BeginTransaction();
        GuardNotFinal(connection, transaction, invoice.Id);
        // Only ModifiedUtc is stamped here; CreatedUtc is written as the invoice holds it and is
        // left out of the UPDATE in Write, so it keeps its first stored value.
        invoice.ModifiedUtc = DateTime.UtcNow;
        Write(connection, transaction, invoice);
        transaction.Commit();
        return invoice.Id;
    }

    /// <summary>
    /// Returns the invoice's Id. The PDF, XML and grand total are supplied by the caller and stored
    /// as given; nothing here recomputes the total from the lines.
    /// </summary>
    public long Finalise(Invoice invoice, byte[] pdf, byte[] xml, decimal grandTotal)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(xml);
        // A finalised invoice must carry a number, because that number is what
        // AdvanceCompanyCounter moves the company counter past.
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
        {
            throw new InvalidOperationException("An invoice cannot be finalised without a number.");
        }

        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        // Stops the same invoice from being finalised twice, which would also advance the counter
        // a second time. With Id 0 the check is skipped and Write inserts the invoice directly as
        // final.
        GuardNotFinal(connection, transaction, invoice.Id);

        invoice.Status = InvoiceStatus.Final;
        invoice.FinalisedUtc = DateTime.UtcNow;
        // ModifiedUtc and FinalisedUtc are set from the same single reading of the clock, so the
        // two stored timestamps are equal.
        invoice.ModifiedUtc = invoice.FinalisedUtc.Value;
        invoice.PdfBytes = pdf;
        invoice.XmlBytes = xml;
        invoice.GrandTotalAmount = grandTotal;
        Write(connection, transaction, invoice);

        // The number is trimmed here in the same way BindInvoice trims it for storage, so the
        // counter is advanced past exactly the number that was saved.
        AdvanceCompanyCounter(connection, transaction, invoice.InvoiceNumber.Trim());
        // One commit covers the final row, its lines and the counter update, so a failure in any
        // of them leaves the invoice unfinalised and the counter unchanged.
        transaction.Commit();
        return invoice.Id;
    }

    /// <summary>
    /// Returns null when no row has this Id. Unlike Search, SELECT * also loads the PDF and XML
    /// blobs.
    /// </summary>
    public Invoice? Find(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM Invoices WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        // ReadInvoices disposes the reader before it returns, which frees the same connection for
        // the lines query that follows.
        var invoice = ReadInvoices(command.ExecuteReader()).FirstOrDefault();
        if (invoice is null)
        {
            return null;
        }

        // Lines are loaded only for a found invoice and only here, so invoices from Search come
        // back without rows from InvoiceLines.
        invoice.Lines = ReadLines(connection, invoice.Id);
        return invoice;
    }

    /// <summary>
    /// Every filter is optional and the filters that are set are joined with AND, so an empty query
    /// returns every invoice. Results are sorted newest invoice date first, with the higher Id
    /// first when dates are equal.
    /// </summary>
    public IReadOnlyList<Invoice> Search(InvoiceQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        var conditions = new List<string>();

        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // IFNULL is needed because drafts without a number store NULL, and a NULL LIKE
            // comparison would never match; the text then still matches through BuyerName.
            conditions.Add("(IFNULL(InvoiceNumber, '') LIKE $like ESCAPE '\\' OR BuyerName LIKE $like ESCAPE '\\')");
            // The trimmed text is escaped and wrapped in percent signs, so it matches anywhere
            // inside the number or the buyer name, for example a search for 042 finds an invoice
            // number that ends in 042.
            SqlValues.Add(command, "$like", "%" + CustomerRepository.Escape(query.Text.Trim()) + "%");
        }

        if (query.From is { } from)
        {
            conditions.Add("InvoiceDate >= $from");
            // Both date bounds are inclusive and compared with the text written by
            // SqlValues.ToText, which is the same formatter BindInvoice uses when it stores
            // InvoiceDate.
            SqlValues.Add(command, "$from", SqlValues.ToText(from));
        }

        if (query.To is { } to)
        {
            conditions.Add("InvoiceDate <= $to");
            SqlValues.Add(command, "$to", SqlValues.ToText(to));
        }

        if (query.MinAmount is { } min)
        {
            conditions.Add("GrandTotalAmount >= $min");
            // Amounts are bound through ToReal, as GrandTotalAmount is stored. With MinAmount 100
            // and MaxAmount 500, only totals from 100 through 500 match, both ends included.
            SqlValues.Add(command, "$min", SqlValues.ToReal(min));
        }

        if (query.MaxAmount is { } max)
        {
            conditions.Add("GrandTotalAmount <= $max");
            SqlValues.Add(command, "$max", SqlValues.ToReal(max));
        }

        if (query.Status is { } status)
        {
            conditions.Add("Status = $status");
            // The enum name is compared with the value BindInvoice stores, which is
            // Status.ToString().
            SqlValues.Add(command, "$status", status.ToString());
        }

        // Only the fixed condition strings above are built into the SQL text; every user value is
        // passed as a parameter.
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;
        // The column list mirrors the table but returns NULL for the two blobs, so a long result
        // list does not load every PDF, while ReadInvoices still finds both columns by name.
        command.CommandText = $"""
            SELECT Id, Status, InvoiceNumber, InvoiceDate, ServiceDateFrom, ServiceDateTo,
                   DueDateRule, DueDate, EarlyPaymentDiscountPercent, EarlyPaymentDiscountDays,
                   Currency, Language, CustomerId, SmallBusinessRule,
                   SellerName, SellerContactPerson, SellerStreet, SellerPostalCode, SellerCity,
                   SellerCountry, SellerVatNumber, SellerTaxNumber, SellerEmail, SellerPhone,
                   BuyerName, BuyerContactPerson, BuyerStreet, BuyerPostalCode, BuyerCity,
                   BuyerCountry, BuyerVatNumber, BuyerEmail, BuyerPhone,
                   CustomerReference, PurchaseOrderNumber, ContractNumber, BuyerReference,
                   InternalReference, Notes, BankName, Iban, Bic, FooterText, LogoPath,
                   CreatedUtc, ModifiedUtc, FinalisedUtc, GrandTotalAmount,
                   NULL AS PdfBytes, NULL AS XmlBytes
            FROM Invoices
            {where}
            ORDER BY InvoiceDate DESC, Id DESC;
            """;
        return ReadInvoices(command.ExecuteReader());
    }

    /// <summary>
    /// Returns null when the row is missing or when either blob is NULL, so callers get both
    /// documents or neither.
    /// </summary>
    public (byte[] Pdf, byte[] Xml)? Documents(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PdfBytes, XmlBytes FROM Invoices WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var pdf = SqlValues.Blob(reader, "PdfBytes");
        var xml = SqlValues.Blob(reader, "XmlBytes");
        return pdf is null || xml is null ? null : (pdf, xml);
    }

    // Reading just the XML blob avoids pulling the much larger PDF into memory.
    public byte[]? XmlDocument(long id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT XmlBytes FROM Invoices WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        // An empty blob is treated the same as a missing row or a NULL column, and null is
        // returned for all three.
        return command.ExecuteScalar() is byte[] bytes && bytes.Length > 0 ? bytes : null;
    }

    /// <summary>
    /// Counts finalised invoices whose FinalisedUtc falls within the current calendar month of the
    /// machine's local time zone.
    /// </summary>
    public int CountFinalisedInCurrentMonth()
    {
        var now = DateTime.Now;
        var monthStartLocal = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Local);
        // The range is half-open: from the first instant of this month up to, but not including,
        // the first instant of the next month, so an invoice finalised exactly at a month boundary
        // is counted once.
        var nextMonthStartLocal = monthStartLocal.AddMonths(1);

        // FinalisedUtc is stored in UTC, so the local month boundaries are converted
        // before the query. Using DATE(FinalisedUtc) would compare timestamps in UTC.
        var monthStartUtc = monthStartLocal.ToUniversalTime();
        // For example, in a zone one hour ahead of UTC, local midnight on the first of the month
        // becomes 23:00 UTC on the last day of the previous month, so an invoice finalised at
        // 23:30 UTC that evening is counted in the new month.
        var nextMonthStartUtc = nextMonthStartLocal.ToUniversalTime();

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*)
            FROM Invoices
            WHERE Status = $status
              AND FinalisedUtc >= $monthStart
              AND FinalisedUtc < $nextMonthStart;
            """;
        SqlValues.Add(command, "$status", InvoiceStatus.Final.ToString());
        // The bounds go through the same ToText formatter that Write uses for FinalisedUtc, so the
        // text comparison in SQL lines up with the stored values.
        SqlValues.Add(command, "$monthStart", SqlValues.ToText(monthStartUtc));
        SqlValues.Add(command, "$nextMonthStart", SqlValues.ToText(nextMonthStartUtc));
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// A blank number is never reported as free. exceptId leaves one invoice out of the check, so
    /// an invoice being edited does not clash with its own stored number; the default of 0 is the
    /// Id of an unsaved invoice.
    /// </summary>
    public bool IsInvoiceNumberFree(string invoiceNumber, long exceptId = 0)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumber))
        {
            return false;
        }

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Invoices WHERE InvoiceNumber = $number AND Id <> $exceptId;";
        // The number is trimmed as BindInvoice trims it before storing, so leading or trailing
        // spaces cannot make a taken number look free.
        SqlValues.Add(command, "$number", invoiceNumber.Trim());
        SqlValues.Add(command, "$exceptId", exceptId);
        return Convert.ToInt64(command.ExecuteScalar()) == 0L;
    }

    /// <summary>
    /// Removes the invoice row whatever its status, unlike DeleteDraft. Ids of zero or below are
    /// ignored without opening a connection.
    /// </summary>
    public void DeleteInvoice(long id)
    {
        if (id <= 0)
        {
            return;
        }

        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Invoices WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// GuardNotFinal throws for a finalised invoice. The Status = 'Draft' filter in the DELETE
    /// additionally keeps rows in any other status, and an Id with no row deletes nothing and
    /// raises no error.
    /// </summary>
    public void DeleteDraft(long id)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        GuardNotFinal(connection, transaction, id);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Invoices WHERE Id = $id AND Status = 'Draft';";
        SqlValues.Add(command, "$id", id);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a caller that catches that type also catches this
    /// one; the message text differs between the in-memory check in SaveDraft and the stored check
    /// in GuardNotFinal.
    /// </summary>
    public sealed class InvoiceIsFinalException : InvalidOperationException
    {
        public InvoiceIsFinalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Must run on the caller's transaction so that the status read and the following write are
    /// committed or rolled back together. Id 0 means the invoice has not been stored yet, so there
    /// is nothing to check.
    /// </summary>
    private static void GuardNotFinal(SqliteConnection connection, SqliteTransaction transaction, long id)
    {
        if (id == 0)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT Status FROM Invoices WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        // A missing row makes ExecuteScalar return null and passes the guard; the comparison with
        // nameof(InvoiceStatus.Final) matches the enum name that BindInvoice stores.
        if (command.ExecuteScalar() is string status && status == nameof(InvoiceStatus.Final))
        {
            throw new InvoiceIsFinalException("This invoice has been finalised and cannot be changed or deleted.");
        }
    }

    /// <summary>
    /// Reads the company's numbering settings from the single Company row with Id 1, lets
    /// InvoiceNumbering.Advance work out the next number from the number just used, and writes back
    /// only NextInvoiceNumber.
    /// </summary>
    private static void AdvanceCompanyCounter(SqliteConnection connection, SqliteTransaction transaction, string usedNumber)
    {
        Company company;
        // The reader is closed at the end of this block, before the UPDATE runs on the same
        // connection and transaction.
        using (var readCommand = connection.CreateCommand())
        {
            readCommand.Transaction = transaction;
            readCommand.CommandText = "SELECT InvoiceNumberPrefix, NextInvoiceNumber FROM Company WHERE Id = 1;";
            using var reader = readCommand.ExecuteReader();
            if (!reader.Read())
            {
                // Without a Company row the counter is left alone and finalisation still goes
                // ahead.
                return;
            }

            company = new Company
            {
                InvoiceNumberPrefix = SqlValues.Text(reader, "InvoiceNumberPrefix"),
                NextInvoiceNumber = SqlValues.Long(reader, "NextInvoiceNumber"),
            };
        }

        InvoiceNumbering.Advance(company, usedNumber);

        using var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = transaction;
        updateCommand.CommandText = "UPDATE Company SET NextInvoiceNumber = $next WHERE Id = 1;";
        SqlValues.Add(updateCommand, "$next", company.NextInvoiceNumber);
        updateCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Id 0 selects an INSERT and any other Id selects an UPDATE of that row; in both cases the
    /// lines are then fully rewritten through WriteLines.
    /// </summary>
    private static void Write(SqliteConnection connection, SqliteTransaction transaction, Invoice invoice)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The INSERT text ends with SELECT last_insert_rowid(), so a single ExecuteScalar both
            // stores the row and returns its new Id.
            command.CommandText = invoice.Id == 0
                ? """
                    INSERT INTO Invoices (
                        Status, InvoiceNumber, InvoiceDate, ServiceDateFrom, ServiceDateTo,
                        DueDateRule, DueDate, EarlyPaymentDiscountPercent, EarlyPaymentDiscountDays,
                        Currency, Language, CustomerId, SmallBusinessRule,
                        SellerName, SellerContactPerson, SellerStreet, SellerPostalCode, SellerCity,
                        SellerCountry, SellerVatNumber, SellerTaxNumber, SellerEmail, SellerPhone,
                        BuyerName, BuyerContactPerson, BuyerStreet, BuyerPostalCode, BuyerCity,
                        BuyerCountry, BuyerVatNumber, BuyerEmail, BuyerPhone,
                        CustomerReference, PurchaseOrderNumber, ContractNumber, BuyerReference,
                        InternalReference, Notes, BankName, Iban, Bic, FooterText, LogoPath,
                        CreatedUtc, ModifiedUtc, FinalisedUtc, GrandTotalAmount, PdfBytes, XmlBytes)
                    VALUES (
                        $status, $invoiceNumber, $invoiceDate, $serviceDateFrom, $serviceDateTo,
                        $dueDateRule, $dueDate, $earlyPaymentDiscountPercent, $earlyPaymentDiscountDays,
                        $currency, $language, $customerId, $smallBusinessRule,
                        $sellerName, $sellerContactPerson, $sellerStreet, $sellerPostalCode, $sellerCity,
                        $sellerCountry, $sellerVatNumber, $sellerTaxNumber, $sellerEmail, $sellerPhone,
                        $buyerName, $buyerContactPerson, $buyerStreet, $buyerPostalCode, $buyerCity,
                        $buyerCountry, $buyerVatNumber, $buyerEmail, $buyerPhone,
                        $customerReference, $purchaseOrderNumber, $contractNumber, $buyerReference,
                        $internalReference, $notes, $bankName, $iban, $bic, $footerText, $logoPath,
                        $createdUtc, $modifiedUtc, $finalisedUtc, $grandTotalAmount, $pdfBytes, $xmlBytes);
                    SELECT last_insert_rowid();
                    """
                : """
                    UPDATE Invoices SET
                        Status = $status, InvoiceNumber = $invoiceNumber, InvoiceDate = $invoiceDate,
                        ServiceDateFrom = $serviceDateFrom, ServiceDateTo = $serviceDateTo,
                        DueDateRule = $dueDateRule, DueDate = $dueDate,
                        EarlyPaymentDiscountPercent = $earlyPaymentDiscountPercent,
                        EarlyPaymentDiscountDays = $earlyPaymentDiscountDays,
                        Currency = $currency,
                        Language = $language, CustomerId = $customerId,
                        SmallBusinessRule = $smallBusinessRule,
                        SellerName = $sellerName, SellerContactPerson = $sellerContactPerson,
                        SellerStreet = $sellerStreet, SellerPostalCode = $sellerPostalCode,
                        SellerCity = $sellerCity, SellerCountry = $sellerCountry,
                        SellerVatNumber = $sellerVatNumber, SellerTaxNumber = $sellerTaxNumber,
                        SellerEmail = $sellerEmail, SellerPhone = $sellerPhone,
                        BuyerName = $buyerName, BuyerContactPerson = $buyerContactPerson,
                        BuyerStreet = $buyerStreet, BuyerPostalCode = $buyerPostalCode,
                        BuyerCity = $buyerCity, BuyerCountry = $buyerCountry,
                        BuyerVatNumber = $buyerVatNumber, BuyerEmail = $buyerEmail,
                        BuyerPhone = $buyerPhone,
                        CustomerReference = $customerReference,
                        PurchaseOrderNumber = $purchaseOrderNumber, ContractNumber = $contractNumber,
                        BuyerReference = $buyerReference, InternalReference = $internalReference,
                        Notes = $notes, BankName = $bankName, Iban = $iban, Bic = $bic,
                        FooterText = $footerText, LogoPath = $logoPath,
                        ModifiedUtc = $modifiedUtc, FinalisedUtc = $finalisedUtc,
                        GrandTotalAmount = $grandTotalAmount, PdfBytes = $pdfBytes, XmlBytes = $xmlBytes
                    WHERE Id = $id;
                    """;
            // BindInvoice binds the same parameter names for both statements; $id is added only
            // for the UPDATE, because the INSERT lets SQLite assign the Id.
            BindInvoice(command, invoice);
            if (invoice.Id == 0)
            {
                // The new Id is set on the invoice before WriteLines runs, because each line row
                // needs it as its InvoiceId.
                invoice.Id = (long)command.ExecuteScalar()!;
            }
            else
            {
                SqlValues.Add(command, "$id", invoice.Id);
                command.ExecuteNonQuery();
            }
        }

        // Runs after the invoice row exists or has been updated, in the same transaction.
        WriteLines(connection, transaction, invoice);
    }

    /// <summary>
    /// Replaces all stored lines instead of matching them up: every existing row for the invoice is
    /// deleted and the current list is inserted again. An empty list leaves the invoice with no
    /// lines.
    /// </summary>
    private static void WriteLines(SqliteConnection connection, SqliteTransaction transaction, Invoice invoice)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM InvoiceLines WHERE InvoiceId = $invoiceId;";
            SqlValues.Add(delete, "$invoiceId", invoice.Id);
            delete.ExecuteNonQuery();
        }

        // Positions are renumbered from 1 in list order on every save; for example, three lines
        // whose old positions were 2, 5 and 9 are stored as 1, 2 and 3 and also get these values
        // in memory.
        var position = 1;
        foreach (var line in invoice.Lines)
        {
            line.Position = position++;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO InvoiceLines (
                    InvoiceId, Position, ProductId, ProductCode, Name, Description,
                    Quantity, UnitCode, CustomUnitName, LineType, UnitPrice, DiscountPercent, VatTreatment, VatPercent,
                    ExemptionReason)
                VALUES (
                    $invoiceId, $position, $productId, $productCode, $name, $description,
                    $quantity, $unitCode, $customUnitName, $lineType, $unitPrice, $discountPercent, $vatTreatment, $vatPercent,
                    $exemptionReason);
                SELECT last_insert_rowid();
                """;
            SqlValues.Add(command, "$invoiceId", invoice.Id);
            SqlValues.Add(command, "$position", line.Position);
            SqlValues.Add(command, "$productId", line.ProductId);
            SqlValues.Add(command, "$productCode", line.ProductCode);
            SqlValues.Add(command, "$name", line.Name);
            SqlValues.Add(command, "$description", line.Description);
            SqlValues.Add(command, "$quantity", SqlValues.ToReal(line.Quantity));
            SqlValues.Add(command, "$unitCode", line.UnitCode);
            SqlValues.Add(command, "$customUnitName", line.CustomUnitName);
            SqlValues.Add(command, "$lineType", line.LineType);
            SqlValues.Add(command, "$unitPrice", SqlValues.ToReal(line.UnitPrice));
            SqlValues.Add(command, "$discountPercent", SqlValues.ToReal(line.DiscountPercent));
            SqlValues.Add(command, "$vatTreatment", line.VatTreatment.ToString());
            SqlValues.Add(command, "$vatPercent", SqlValues.ToReal(line.VatPercent));
            SqlValues.Add(command, "$exemptionReason", line.ExemptionReason);
            // Each line gets the Id of its newly inserted row, so line Ids change on every save
            // and must not be kept across saves.
            line.Id = (long)command.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// Binds every invoice column; the parameter names must match the INSERT and UPDATE texts in
    /// Write.
    /// </summary>
    private static void BindInvoice(SqliteCommand command, Invoice invoice)
    {
        SqlValues.Add(command, "$status", invoice.Status.ToString());
        // A blank number is stored as NULL and any other number is stored trimmed, which is why
        // Search uses IFNULL and why the other number checks also trim.
        SqlValues.Add(command, "$invoiceNumber", string.IsNullOrWhiteSpace(invoice.InvoiceNumber) ? null : invoice.InvoiceNumber.Trim());
        SqlValues.Add(command, "$invoiceDate", SqlValues.ToText(invoice.InvoiceDate));
        SqlValues.Add(command, "$serviceDateFrom", SqlValues.ToText(invoice.ServiceDateFrom));
        // ServiceDateTo and FinalisedUtc are optional, so they are stored as NULL when unset
        // rather than formatted.
        SqlValues.Add(command, "$serviceDateTo", invoice.ServiceDateTo is { } to ? SqlValues.ToText(to) : null);
        SqlValues.Add(command, "$dueDateRule", invoice.DueDateRule.ToString());
        SqlValues.Add(command, "$dueDate", SqlValues.ToText(invoice.DueDate));
        SqlValues.Add(command, "$earlyPaymentDiscountPercent", SqlValues.ToReal(invoice.EarlyPaymentDiscountPercent));
        SqlValues.Add(command, "$earlyPaymentDiscountDays", invoice.EarlyPaymentDiscountDays);
        SqlValues.Add(command, "$currency", invoice.Currency);
        SqlValues.Add(command, "$language", invoice.Language);
        SqlValues.Add(command, "$customerId", invoice.CustomerId);
        // The flag is stored as the integer 1 or 0.
        SqlValues.Add(command, "$smallBusinessRule", invoice.SmallBusinessRule ? 1 : 0);
        SqlValues.Add(command, "$sellerName", invoice.Seller.Name);
        SqlValues.Add(command, "$sellerContactPerson", invoice.Seller.ContactPerson);
        SqlValues.Add(command, "$sellerStreet", invoice.Seller.Street);
        SqlValues.Add(command, "$sellerPostalCode", invoice.Seller.PostalCode);
        SqlValues.Add(command, "$sellerCity", invoice.Seller.City);
        SqlValues.Add(command, "$sellerCountry", invoice.Seller.Country);
        SqlValues.Add(command, "$sellerVatNumber", invoice.Seller.VatNumber);
        SqlValues.Add(command, "$sellerTaxNumber", invoice.Seller.TaxNumber);
        SqlValues.Add(command, "$sellerEmail", invoice.Seller.Email);
        SqlValues.Add(command, "$sellerPhone", invoice.Seller.Phone);
        SqlValues.Add(command, "$buyerName", invoice.Buyer.Name);
        SqlValues.Add(command, "$buyerContactPerson", invoice.Buyer.ContactPerson);
        SqlValues.Add(command, "$buyerStreet", invoice.Buyer.Street);
        SqlValues.Add(command, "$buyerPostalCode", invoice.Buyer.PostalCode);
        SqlValues.Add(command, "$buyerCity", invoice.Buyer.City);
        SqlValues.Add(command, "$buyerCountry", invoice.Buyer.Country);
        SqlValues.Add(command, "$buyerVatNumber", invoice.Buyer.VatNumber);
        SqlValues.Add(command, "$buyerEmail", invoice.Buyer.Email);
        SqlValues.Add(command, "$buyerPhone", invoice.Buyer.Phone);
        SqlValues.Add(command, "$customerReference", invoice.CustomerReference);
        SqlValues.Add(command, "$purchaseOrderNumber", invoice.PurchaseOrderNumber);
        SqlValues.Add(command, "$contractNumber", invoice.ContractNumber);
        SqlValues.Add(command, "$buyerReference", invoice.BuyerReference);
        SqlValues.Add(command, "$internalReference", invoice.InternalReference);
        SqlValues.Add(command, "$notes", invoice.Notes);
        SqlValues.Add(command, "$bankName", invoice.BankName);
        SqlValues.Add(command, "$iban", invoice.Iban);
        SqlValues.Add(command, "$bic", invoice.Bic);
        SqlValues.Add(command, "$footerText", invoice.FooterText);
        SqlValues.Add(command, "$logoPath", invoice.LogoPath);
        SqlValues.Add(command, "$createdUtc", SqlValues.ToText(invoice.CreatedUtc));
        SqlValues.Add(command, "$modifiedUtc", SqlValues.ToText(invoice.ModifiedUtc));
        SqlValues.Add(command, "$finalisedUtc", invoice.FinalisedUtc is { } finalised ? SqlValues.ToText(finalised) : null);
        SqlValues.Add(command, "$grandTotalAmount", SqlValues.ToReal(invoice.GrandTotalAmount));
        SqlValues.Add(command, "$pdfBytes", invoice.PdfBytes);
        SqlValues.Add(command, "$xmlBytes", invoice.XmlBytes);
    }

    /// <summary>
    /// Maps each row to an Invoice by column name, which lets it serve both the SELECT * in Find
    /// and the explicit column list in Search. It disposes the reader it is given.
    /// </summary>
    private static List<Invoice> ReadInvoices(IDataReader reader)
    {
        var invoices = new List<Invoice>();
        using (reader)
        {
            while (reader.Read())
            {
                invoices.Add(new Invoice
                {
                    Id = SqlValues.Long(reader, "Id"),
                    Status = SqlValues.Enum(reader, "Status", InvoiceStatus.Draft),
                    InvoiceNumber = SqlValues.String(reader, "InvoiceNumber"),
                    InvoiceDate = SqlValues.Date(reader, "InvoiceDate"),
                    ServiceDateFrom = SqlValues.Date(reader, "ServiceDateFrom"),
                    ServiceDateTo = SqlValues.NullableDate(reader, "ServiceDateTo"),
                    DueDateRule = SqlValues.Enum(reader, "DueDateRule", DueDateRule.Days14),
                    DueDate = SqlValues.Date(reader, "DueDate"),
                    EarlyPaymentDiscountPercent = SqlValues.Decimal(reader, "EarlyPaymentDiscountPercent"),
                    EarlyPaymentDiscountDays = SqlValues.Int(reader, "EarlyPaymentDiscountDays"),
                    Currency = SqlValues.Text(reader, "Currency"),
                    Language = SqlValues.Text(reader, "Language"),
                    CustomerId = SqlValues.NullableLong(reader, "CustomerId"),
                    SmallBusinessRule = SqlValues.Bool(reader, "SmallBusinessRule"),
                    Seller = new PartySnapshot
                    {
                        Name = SqlValues.Text(reader, "SellerName"),
                        ContactPerson = SqlValues.String(reader, "SellerContactPerson"),
                        Street = SqlValues.Text(reader, "SellerStreet"),
                        PostalCode = SqlValues.Text(reader, "SellerPostalCode"),
                        City = SqlValues.Text(reader, "SellerCity"),
                        Country = SqlValues.Text(reader, "SellerCountry"),
                        VatNumber = SqlValues.String(reader, "SellerVatNumber"),
                        TaxNumber = SqlValues.String(reader, "SellerTaxNumber"),
                        Email = SqlValues.String(reader, "SellerEmail"),
                        Phone = SqlValues.String(reader, "SellerPhone"),
                    },
                    Buyer = new PartySnapshot
                    {
                        Name = SqlValues.Text(reader, "BuyerName"),
                        ContactPerson = SqlValues.String(reader, "BuyerContactPerson"),
                        Street = SqlValues.Text(reader, "BuyerStreet"),
                        PostalCode = SqlValues.Text(reader, "BuyerPostalCode"),
                        City = SqlValues.Text(reader, "BuyerCity"),
                        Country = SqlValues.Text(reader, "BuyerCountry"),
                        VatNumber = SqlValues.String(reader, "BuyerVatNumber"),
                        Email = SqlValues.String(reader, "BuyerEmail"),
                        Phone = SqlValues.String(reader, "BuyerPhone"),
                    },
                    CustomerReference = SqlValues.String(reader, "CustomerReference"),
                    PurchaseOrderNumber = SqlValues.String(reader, "PurchaseOrderNumber"),
                    ContractNumber = SqlValues.String(reader, "ContractNumber"),
                    BuyerReference = SqlValues.String(reader, "BuyerReference"),
                    InternalReference = SqlValues.String(reader, "InternalReference"),
                    Notes = SqlValues.String(reader, "Notes"),
                    BankName = SqlValues.String(reader, "BankName"),
                    Iban = SqlValues.String(reader, "Iban"),
                    Bic = SqlValues.String(reader, "Bic"),
                    FooterText = SqlValues.String(reader, "FooterText"),
                    LogoPath = SqlValues.String(reader, "LogoPath"),
                    CreatedUtc = SqlValues.Timestamp(reader, "CreatedUtc"),
                    ModifiedUtc = SqlValues.Timestamp(reader, "ModifiedUtc"),
                    FinalisedUtc = SqlValues.NullableTimestamp(reader, "FinalisedUtc"),
                    GrandTotalAmount = SqlValues.Decimal(reader, "GrandTotalAmount"),
                    PdfBytes = SqlValues.Blob(reader, "PdfBytes"),
                    XmlBytes = SqlValues.Blob(reader, "XmlBytes"),
                });
            }
        }

        return invoices;
    }

    /// <summary>
    /// Runs on the caller's connection, and ORDER BY Position returns the lines in the order
    /// WriteLines numbered them.
    /// </summary>
    private static List<InvoiceLine> ReadLines(SqliteConnection connection, long invoiceId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM InvoiceLines WHERE InvoiceId = $invoiceId ORDER BY Position;";
        SqlValues.Add(command, "$invoiceId", invoiceId);
        var lines = new List<InvoiceLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lines.Add(new InvoiceLine
            {
                Id = SqlValues.Long(reader, "Id"),
                Position = SqlValues.Int(reader, "Position"),
                ProductId = SqlValues.NullableLong(reader, "ProductId"),
                ProductCode = SqlValues.String(reader, "ProductCode"),
                Name = SqlValues.Text(reader, "Name"),
                Description = SqlValues.String(reader, "Description"),
                Quantity = SqlValues.Decimal(reader, "Quantity"),
                UnitCode = SqlValues.Text(reader, "UnitCode"),
                CustomUnitName = SqlValues.String(reader, "CustomUnitName"),
                LineType = SqlValues.Text(reader, "LineType"),
                UnitPrice = SqlValues.Decimal(reader, "UnitPrice"),
                DiscountPercent = SqlValues.Decimal(reader, "DiscountPercent"),
                VatTreatment = SqlValues.Enum(reader, "VatTreatment", Core.Vat.VatTreatment.StandardRate),
                VatPercent = SqlValues.Decimal(reader, "VatPercent"),
                ExemptionReason = SqlValues.String(reader, "ExemptionReason"),
            });
        }

        return lines;
    }
}
