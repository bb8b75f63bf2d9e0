/*
 * Stores quotations in SQLite: a header row in Quotations and its item rows in QuotationLines,
 * kept apart from invoice storage but using InvoiceLine objects for the items. Save writes the
 * header and all lines in one transaction. A new quotation gets its number and Id there; an
 * existing one has its header updated and its lines replaced. Find loads one header and then its
 * lines. All returns headers only. AddHeader and ReadHeader keep the column mapping in one place,
 * so both write paths bind the same parameter names.
 */
using Microsoft.Data.Sqlite;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Data;

public sealed class QuotationRepository
{
    /// <summary>
    /// Every public method opens its own connection from this and disposes it before returning, so
    /// no connection or transaction outlives a call.
    /// </summary>
    private readonly Database db;

    public QuotationRepository(Database database)
    {
        db = database;
    }

    /// <summary>
    /// Inserts when Id is 0 and updates otherwise. It writes the generated Id, the QuotationNumber
    /// for new rows and ModifiedUtc back onto the passed object, and returns the Id.
    /// </summary>
    public long Save(Quotation quotation)
    {
        ArgumentNullException.ThrowIfNull(quotation);
        using var c = db.Open();
        using var t = c.BeginTransaction();
        // Set before either branch because AddHeader binds it as $modified for both the insert and
        // the update.
        quotation.ModifiedUtc = DateTime.UtcNow;

        if (quotation.Id == 0)
        {
            // Read inside the same transaction as the insert that follows, so the MAX(Id) it uses
            // and the new row are written together.
            quotation.QuotationNumber = NextNumber(c, t);
            using var insert = c.CreateCommand();
            insert.Transaction = t;
            insert.CommandText = """
INSERT INTO Quotations
(QuotationNumber, Status, QuotationDate, ValidUntil, Currency, CustomerId,
 SellerName, SellerStreet, SellerPostalCode, SellerCity, SellerCountry,
 BuyerName, BuyerStreet, BuyerPostalCode, BuyerCity, BuyerCountry,
 SmallBusinessRule, Notes, GrandTotalAmount, CreatedInvoiceId, CreatedUtc, ModifiedUtc)
VALUES
($number,$status,$date,$valid,$currency,$customer,
 $sellerName,$sellerStreet,$sellerPostal,$sellerCity,$sellerCountry,
 $buyerName,$buyerStreet,$buyerPostal,$buyerCity,$buyerCountry,
 $small,$notes,$total,$invoice,$created,$modified);
SELECT last_insert_rowid();
""";
            AddHeader(insert, quotation);
            // The batch ends with SELECT last_insert_rowid(), so ExecuteScalar returns the new
            // row's Id. The line inserts below need that Id as their QuotationId.
            quotation.Id = Convert.ToInt64(insert.ExecuteScalar());
        }
        else
        {
            using var update = c.CreateCommand();
            update.Transaction = t;
            // QuotationNumber and CreatedUtc are not in the SET list, so they keep the values from
            // the first insert even though AddHeader still binds $number and $created.
            update.CommandText = """
UPDATE Quotations SET
  Status=$status, QuotationDate=$date, ValidUntil=$valid, Currency=$currency, CustomerId=$customer,
  SellerName=$sellerName, SellerStreet=$sellerStreet, SellerPostalCode=$sellerPostal,
  SellerCity=$sellerCity, SellerCountry=$sellerCountry,
  BuyerName=$buyerName, BuyerStreet=$buyerStreet, BuyerPostalCode=$buyerPostal,
  BuyerCity=$buyerCity, BuyerCountry=$buyerCountry,
  SmallBusinessRule=$small, Notes=$notes, GrandTotalAmount=$total,
  CreatedInvoiceId=$invoice, ModifiedUtc=$modified
WHERE Id=$id;
""";
            AddHeader(update, quotation);
            update.Parameters.AddWithValue("$id", quotation.Id);
            update.ExecuteNonQuery();

            // Existing lines are deleted and the loop below inserts the current list again, so
            // lines removed from the object disappear from the table. If Lines is empty, the
            // quotation is left with no stored lines.
            using var delete = c.CreateCommand();
            delete.Transaction = t;
            delete.CommandText = "DELETE FROM QuotationLines WHERE QuotationId=$id;";
            delete.Parameters.AddWithValue("$id", quotation.Id);
            delete.ExecuteNonQuery();
        }

        // Lines are inserted in Position order. ReadLines also orders by Position, so the reloaded
        // list comes back in that order.
        foreach (var line in quotation.Lines.OrderBy(x => x.Position))
        {
            using var insert = c.CreateCommand();
            insert.Transaction = t;
            insert.CommandText = """
INSERT INTO QuotationLines
(QuotationId, Position, ProductId, ProductCode, Name, Description, Quantity,
 UnitCode, CustomUnitName, LineType, UnitPrice, DiscountPercent, VatTreatment, VatPercent, ExemptionReason)
VALUES ($quotation,$position,$product,$code,$name,$description,$quantity,
        $unit,$customUnit,$lineType,$price,$discount,$vat,$vatPercent,$reason);
""";
            insert.Parameters.AddWithValue("$quotation", quotation.Id);
            insert.Parameters.AddWithValue("$position", line.Position);
            // Optional values are bound as DBNull so that the column holds SQL NULL. ReadLines
            // maps NULL back to null.
            insert.Parameters.AddWithValue("$product", line.ProductId ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$code", line.ProductCode ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$name", line.Name);
            insert.Parameters.AddWithValue("$description", line.Description ?? (object)DBNull.Value);
            // Decimals are stored as REAL (double) and turned back into decimal with
            // Convert.ToDecimal when read.
            insert.Parameters.AddWithValue("$quantity", (double)line.Quantity);
            insert.Parameters.AddWithValue("$unit", line.UnitCode);
            insert.Parameters.AddWithValue("$customUnit", line.CustomUnitName ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$lineType", line.LineType);
            insert.Parameters.AddWithValue("$price", (double)line.UnitPrice);
            insert.Parameters.AddWithValue("$discount", (double)line.DiscountPercent);
            // Stored as the enum member name. ReadLines parses it back and uses StandardRate for
            // any text it cannot parse.
            insert.Parameters.AddWithValue("$vat", line.VatTreatment.ToString());
            insert.Parameters.AddWithValue("$vatPercent", (double)line.VatPercent);
            insert.Parameters.AddWithValue("$reason", line.ExemptionReason ?? (object)DBNull.Value);
            insert.ExecuteNonQuery();
        }

        // Nothing is visible to other connections until this commit. If an exception is thrown
        // earlier, disposing the transaction rolls back the header change and any line deletes or
        // inserts.
        t.Commit();
        return quotation.Id;
    }

    /// <summary>
    /// Returns headers only, so Lines is not loaded here. Rows are sorted newest QuotationDate
    /// first, with the higher Id first when dates are equal.
    /// </summary>
    public IReadOnlyList<Quotation> All()
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM Quotations ORDER BY QuotationDate DESC, Id DESC;";
        using var r = cmd.ExecuteReader();
        var result = new List<Quotation>();
        while (r.Read()) result.Add(ReadHeader(r));
        return result;
    }

    /// <summary>
    /// Returns null when no header has this Id. Otherwise it reads the header and then loads its
    /// lines on the same connection.
    /// </summary>
    public Quotation? Find(long id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM Quotations WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        var q = ReadHeader(r);
        // The header reader is closed before ReadLines runs its own command on this connection.
        r.Close();
        q.Lines = ReadLines(c, id);
        return q;
    }

    /// <summary>
    /// The SQL here touches only the Quotations row. Nothing in this method removes QuotationLines
    /// rows.
    /// </summary>
    public void Delete(long id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Quotations WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The number is the current highest Id plus one, padded to six digits. With a maximum Id of 41
    /// it returns AN-000042, and with an empty table AN-000001.
    /// </summary>
    private static string NextNumber(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT IFNULL(MAX(Id),0)+1 FROM Quotations;";
        var number = Convert.ToInt64(cmd.ExecuteScalar());
        return $"AN-{number:000000}";
    }

    /// <summary>
    /// Binds every header parameter used by the INSERT in Save. The UPDATE reuses it and ignores
    /// the ones it does not reference.
    /// </summary>
    private static void AddHeader(SqliteCommand command, Quotation q)
    {
        command.Parameters.AddWithValue("$number", q.QuotationNumber);
        command.Parameters.AddWithValue("$status", q.Status.ToString());
        // Dates are bound as yyyy-MM-dd text and the two timestamps as round-trip "O" text.
        // ReadHeader parses them back with DateOnly.Parse and the Timestamp helper.
        command.Parameters.AddWithValue("$date", q.QuotationDate.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$valid", q.ValidUntil.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$currency", q.Currency);
        command.Parameters.AddWithValue("$customer", q.CustomerId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$sellerName", q.Seller.Name);
        command.Parameters.AddWithValue("$sellerStreet", q.Seller.Street);
        command.Parameters.AddWithValue("$sellerPostal", q.Seller.PostalCode);
        command.Parameters.AddWithValue("$sellerCity", q.Seller.City);
        command.Parameters.AddWithValue("$sellerCountry", q.Seller.Country);
        command.Parameters.AddWithValue("$buyerName", q.Buyer.Name);
        command.Parameters.AddWithValue("$buyerStreet", q.Buyer.Street);
        command.Parameters.AddWithValue("$buyerPostal", q.Buyer.PostalCode);
        command.Parameters.AddWithValue("$buyerCity", q.Buyer.City);
        command.Parameters.AddWithValue("$buyerCountry", q.Buyer.Country);
        // The flag is stored as 1 or 0. ReadHeader treats any nonzero value as true.
        command.Parameters.AddWithValue("$small", q.SmallBusinessRule ? 1 : 0);
        command.Parameters.AddWithValue("$notes", q.Notes ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$total", (double)q.GrandTotalAmount);
        command.Parameters.AddWithValue("$invoice", q.CreatedInvoiceId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$created", q.CreatedUtc.ToString("O"));
        command.Parameters.AddWithValue("$modified", q.ModifiedUtc.ToString("O"));
    }

    /// <summary>
    /// Maps one Quotations row to a Quotation with no lines. An unparsable Status falls back to
    /// Draft, and NULL CustomerId, Notes and CreatedInvoiceId become null.
    /// </summary>
    private static Quotation ReadHeader(SqliteDataReader r)
        => new()
        {
            Id = r.GetInt64(r.GetOrdinal("Id")),
            QuotationNumber = r.GetString(r.GetOrdinal("QuotationNumber")),
            Status = Enum.TryParse<QuotationStatus>(r.GetString(r.GetOrdinal("Status")), out var status) ? status : QuotationStatus.Draft,
            QuotationDate = DateOnly.Parse(r.GetString(r.GetOrdinal("QuotationDate"))),
            ValidUntil = DateOnly.Parse(r.GetString(r.GetOrdinal("ValidUntil"))),
            Currency = r.GetString(r.GetOrdinal("Currency")),
            CustomerId = r.IsDBNull(r.GetOrdinal("CustomerId")) ? null : r.GetInt64(r.GetOrdinal("CustomerId")),
            Seller = new PartySnapshot
            {
                Name = r.GetString(r.GetOrdinal("SellerName")),
                Street = r.GetString(r.GetOrdinal("SellerStreet")),
                PostalCode = r.GetString(r.GetOrdinal("SellerPostalCode")),
                City = r.GetString(r.GetOrdinal("SellerCity")),
                Country = r.GetString(r.GetOrdinal("SellerCountry"))
            },
            Buyer = new PartySnapshot
            {
                Name = r.GetString(r.GetOrdinal("BuyerName")),
                Street = r.GetString(r.GetOrdinal("BuyerStreet")),
                PostalCode = r.GetString(r.GetOrdinal("BuyerPostalCode")),
                City = r.GetString(r.GetOrdinal("BuyerCity")),
                Country = r.GetString(r.GetOrdinal("BuyerCountry"))
            },
            SmallBusinessRule = r.GetInt64(r.GetOrdinal("SmallBusinessRule")) != 0,
            Notes = r.IsDBNull(r.GetOrdinal("Notes")) ? null : r.GetString(r.GetOrdinal("Notes")),
            GrandTotalAmount = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("GrandTotalAmount"))),
            CreatedInvoiceId = r.IsDBNull(r.GetOrdinal("CreatedInvoiceId")) ? null : r.GetInt64(r.GetOrdinal("CreatedInvoiceId")),
            CreatedUtc = r.Timestamp("CreatedUtc"),
            ModifiedUtc = r.Timestamp("ModifiedUtc")
        };

    /// <summary>
    /// Builds InvoiceLine objects from QuotationLines rows for one quotation, sorted by Position.
    /// It uses the caller's open connection and no transaction.
    /// </summary>
    private static List<InvoiceLine> ReadLines(SqliteConnection connection, long quotationId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM QuotationLines WHERE QuotationId=$id ORDER BY Position;";
        cmd.Parameters.AddWithValue("$id", quotationId);
        using var r = cmd.ExecuteReader();
        var result = new List<InvoiceLine>();
        while (r.Read())
            result.Add(new InvoiceLine
            {
                Position = r.GetInt32(r.GetOrdinal("Position")),
                ProductId = r.IsDBNull(r.GetOrdinal("ProductId")) ? null : r.GetInt64(r.GetOrdinal("ProductId")),
                ProductCode = r.IsDBNull(r.GetOrdinal("ProductCode")) ? null : r.GetString(r.GetOrdinal("ProductCode")),
                Name = r.GetString(r.GetOrdinal("Name")),
                Description = r.IsDBNull(r.GetOrdinal("Description")) ? null : r.GetString(r.GetOrdinal("Description")),
                Quantity = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("Quantity"))),
                UnitCode = r.GetString(r.GetOrdinal("UnitCode")),
                CustomUnitName = r.IsDBNull(r.GetOrdinal("CustomUnitName")) ? null : r.GetString(r.GetOrdinal("CustomUnitName")),
                LineType = r.GetString(r.GetOrdinal("LineType")),
                UnitPrice = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("UnitPrice"))),
                DiscountPercent = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("DiscountPercent"))),
                VatTreatment = Enum.TryParse<VatTreatment>(r.GetString(r.GetOrdinal("VatTreatment")), out var vat) ? vat : VatTreatment.StandardRate,
                VatPercent = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("VatPercent"))),
                ExemptionReason = r.IsDBNull(r.GetOrdinal("ExemptionReason")) ? null : r.GetString(r.GetOrdinal("ExemptionReason"))
            });
        return result;
    }
}
