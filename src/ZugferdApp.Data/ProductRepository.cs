using ZugferdApp.Core.Domain;

namespace ZugferdApp.Data;

/// <summary>
/// Every method opens and disposes its own connection. No two calls share a transaction, so an Add
/// followed by an AdjustOnHand commits as two separate steps.
/// </summary>
public sealed class ProductRepository
{
    readonly Database database;

    public ProductRepository(Database database)
    {
        this.database = database;
    }

    public IReadOnlyList<Product> All()
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // NOCASE folds only ASCII letters, so names beginning with letters such as umlauts sort by
        // code point rather than alphabetically.
        command.CommandText = "SELECT * FROM Products ORDER BY Name COLLATE NOCASE;";
        return Read(command.ExecuteReader());
    }

    public Product? Find(long id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM Products WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        return Read(command.ExecuteReader()).FirstOrDefault();
    }

    public IReadOnlyList<Product> Search(string term, int limit = 50)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            // A blank term returns the first limit products by name. All() still reads every row
            // before Take trims the list in memory.
            return All().Take(limit).ToList();
        }

        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Ranking puts code prefix matches first, then name prefix matches, then other substring
        // matches, with ties broken by name. For the term "ab", code "AB-1" ranks 0, name "Abacus"
        // ranks 1 and name "Grab" ranks 2. LIMIT applies after this ordering.
        command.CommandText = """
            SELECT * FROM Products
            WHERE Name LIKE $like ESCAPE '\'
               OR ProductCode LIKE $like ESCAPE '\'
            ORDER BY
                CASE WHEN ProductCode LIKE $prefix ESCAPE '\' THEN 0
                     WHEN Name LIKE $prefix ESCAPE '\' THEN 1
                     ELSE 2 END,
                Name COLLATE NOCASE
            LIMIT $limit;
            """;
        // The ESCAPE '\' clauses in the query must match the escape character that
        // CustomerRepository.Escape uses, or literal % and _ in the term act as wildcards.
        var escaped = CustomerRepository.Escape(term.Trim());
        SqlValues.Add(command, "$like", $"%{escaped}%");
        SqlValues.Add(command, "$prefix", $"{escaped}%");
        SqlValues.Add(command, "$limit", limit);
        return Read(command.ExecuteReader());
    }

    public long Add(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Products (
                ProductCode, Name, Description, UnitCode, CustomUnitName, ProductType, DefaultUnitPrice,
                TrackInventory, OnHand, LeadTimeDays)
            VALUES ($productCode, $name, $description, $unitCode, $customUnitName, $productType, $defaultUnitPrice,
                $trackInventory, $onHand, $leadTimeDays);
            SELECT last_insert_rowid();
            """;
        Bind(command, product);
        // The batch's final SELECT returns the new rowid as a long. It is also written back into
        // the product passed in.
        product.Id = (long)command.ExecuteScalar()!;
        return product.Id;
    }

    public void Update(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Products SET
                ProductCode = $productCode, Name = $name, Description = $description,
                UnitCode = $unitCode, CustomUnitName = $customUnitName, ProductType = $productType,
                DefaultUnitPrice = $defaultUnitPrice, TrackInventory = $trackInventory,
                OnHand = $onHand, LeadTimeDays = $leadTimeDays
            WHERE Id = $id;
            """;
        Bind(command, product);
        SqlValues.Add(command, "$id", product.Id);
        // An Id with no matching row updates nothing and raises no error.
        command.ExecuteNonQuery();
    }

    /// <summary>Adds a quantity change to the stock of a product whose inventory is tracked.</summary>
    public void AdjustOnHand(long productId, decimal quantityDelta)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Only tracked products change. An untracked or missing product is left as it is,
        // silently. A negative delta subtracts, and the statement sets no lower bound.
        command.CommandText = "UPDATE Products SET OnHand = OnHand + $delta WHERE Id = $id AND TrackInventory = 1;";
        SqlValues.Add(command, "$delta", SqlValues.ToReal(quantityDelta));
        SqlValues.Add(command, "$id", productId);
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Invoice and quotation lines keep their own copied code and name. Their ProductId has no
        // foreign key, so deleting a product leaves those lines untouched.
        command.CommandText = "DELETE FROM Products WHERE Id = $id;";
        SqlValues.Add(command, "$id", id);
        command.ExecuteNonQuery();
    }

    static void Bind(Microsoft.Data.Sqlite.SqliteCommand command, Product product)
    {
        SqlValues.Add(command, "$productCode", product.ProductCode);
        SqlValues.Add(command, "$name", product.Name);
        SqlValues.Add(command, "$description", product.Description);
        SqlValues.Add(command, "$unitCode", product.UnitCode);
        SqlValues.Add(command, "$customUnitName", product.CustomUnitName);
        SqlValues.Add(command, "$productType", product.ProductType);
        SqlValues.Add(command, "$defaultUnitPrice", SqlValues.ToReal(product.DefaultUnitPrice));
        SqlValues.Add(command, "$trackInventory", product.TrackInventory ? 1 : 0);
        SqlValues.Add(command, "$onHand", SqlValues.ToReal(product.OnHand));
        // LeadTimeDays is stored as at least 1, so 0 or -3 becomes 1. Read clamps the same way.
        SqlValues.Add(command, "$leadTimeDays", Math.Max(1, product.LeadTimeDays));
    }

    static List<Product> Read(System.Data.IDataReader reader)
    {
        var result = new List<Product>();
        // Disposing here closes the reader even when a row fails to convert.
        using var _ = reader;
        while (reader.Read())
        {
            result.Add(new Product
            {
                Id = SqlValues.Long(reader, "Id"),
                ProductCode = SqlValues.Text(reader, "ProductCode"),
                Name = SqlValues.Text(reader, "Name"),
                Description = SqlValues.String(reader, "Description"),
                UnitCode = SqlValues.Text(reader, "UnitCode"),
                CustomUnitName = SqlValues.String(reader, "CustomUnitName"),
                ProductType = SqlValues.String(reader, "ProductType") ?? "Item",
                DefaultUnitPrice = SqlValues.Decimal(reader, "DefaultUnitPrice"),
                TrackInventory = SqlValues.Long(reader, "TrackInventory") != 0,
                OnHand = SqlValues.Decimal(reader, "OnHand"),
                LeadTimeDays = Math.Max(1, (int)SqlValues.Long(reader, "LeadTimeDays"))
            });
        }
        return result;
    }
}
