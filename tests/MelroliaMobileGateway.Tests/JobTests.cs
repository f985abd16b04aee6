/*
 * Drives each mobile gateway controller against the test MariaDB database, signing the admin in
 * through Gateway and handing the returned SessionUser to each controller as the middleware would.
 * Tests create their own rows under names from Gateway.Unique, so reruns on the same database do
 * not collide. Results are checked through the JSON a client would read or, for journal entries,
 * by summing regs_b directly. Controllers that share session state get the same SessionStore, and
 * each gets its own repository. Clerk users are inserted by raw SQL with role 2 to test what a
 * non-admin may do, and Gateway's assembly setting runs the tests one at a time.
 */
using Melrolia.MobileGateway.Controllers;
using Melrolia.MobileGateway.Models;
using Microsoft.AspNetCore.Mvc;

namespace MelroliaMobileGateway.Tests;

/// <summary>One test per gateway job, through its controller and repository against MariaDB.</summary>
public class JobTests
{
    /// <summary>
    /// Shorthand so every controller call below can pass CancellationToken.None as None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Creates one stock item through the quick-item batch endpoint, with a unique name, barcode
    /// and batch key so each call adds a new item. It returns the unit id and item code that the
    /// invoice, count and inventory tests use to address the item. The opening quantity becomes its
    /// stock, and purPrice is the cost the stock-count test multiplies, for example 2 extra units ×
    /// 500 = 1000.
    /// </summary>
    private static async Task<(int ItemUnitId, string ItemCode)> CreateItemAsync(SessionUser user, decimal openingQty, decimal purPrice = 1000m, decimal salePrice = 1500m)
    {
        var inventory = Gateway.With(new InventoryController(Gateway.Repository()), user);
        var barcode = Gateway.Unique("BC");
        var saved = Gateway.Ok(await inventory.SaveQuickItems(new SaveQuickItemsBatchRequest(new[]
        {
            new QuickItemInputDto(Gateway.Unique("صنف"), barcode, PurPrice: purPrice, SalePrice1: salePrice, OpeningQty: openingQty)
        }, Gateway.Unique("qi")), None));
        // Only one item is sent, so the first entry of the answer's items array is the one just
        // saved.
        var item = saved.GetProperty("items")[0];
        return (item.GetProperty("itemUnitId").GetInt32(), item.GetProperty("itemCode").GetString()!);
    }

    [Fact]
    public async Task Device_pairing_and_devices()
    {
        var (_, sessions, user) = await Gateway.SignInAsync();
        var repo = Gateway.Repository();
        var pairing = Gateway.With(new PairingController(repo, sessions), user);
        // Create may give its answer either as Value or as an ObjectResult in Result. In the
        // second case the expression calls Create a second time and takes that result's token.
        var token = (await pairing.Create(new CreatePairingRequest(null, 10), None)).Value ?? Assert.IsType<PairingTokenResponse>(((ObjectResult)(await pairing.Create(new CreatePairingRequest(null, 10), None)).Result!).Value);
        var deviceId = Gateway.Unique("dev");
        // The phone side completes pairing with no user in context: the request carries only the
        // pairing token, a new device id and a label. It shares the SessionStore, which is where
        // the revoke and delete checks below look.
        var completed = await Gateway.With(new PairingController(repo, sessions)).Complete(new CompletePairingRequest(token.PairingToken, deviceId, "هاتف اختبار"), None);
        var paired = completed.Value ?? (CompletePairingResponse)((ObjectResult)completed.Result!).Value!;
        Assert.True(paired.Paired);

        // When GetDesktopState returns its value directly, Result is null and the fallback
        // OkResult counts as 200.
        Assert.Equal(200, Gateway.StatusOf((await pairing.GetDesktopState(null, None)).Result ?? new OkResult()));
        // As with Create, a missing Value makes the expression call RegenerateDesktopToken again
        // and read that ObjectResult's value.
        Assert.NotNull((await pairing.RegenerateDesktopToken(null, None)).Value ?? ((ObjectResult?)(await pairing.RegenerateDesktopToken(null, None)).Result)?.Value);
        // The desktop revoke and activate calls toggle the same revocation flag that
        // DevicesController sets below, read back through the store.
        await pairing.DesktopRevokeDevice(deviceId, null, None);
        Assert.True(sessions.IsDeviceRevoked(deviceId));
        await pairing.DesktopActivateDevice(deviceId, null, None);
        Assert.False(sessions.IsDeviceRevoked(deviceId));

        var devices = Gateway.With(new DevicesController(repo, sessions), user);
        var list = devices.List();
        // List returns the device records either as Value or inside an ObjectResult, and the
        // paired device must be among them.
        Assert.Contains((list.Value ?? (IReadOnlyList<DeviceRecordDto>)((ObjectResult)list.Result!).Value!), d => d.DeviceId == deviceId);
        var logs = await devices.Sessions(40, None);
        Assert.NotNull(logs.Value ?? ((ObjectResult?)logs.Result)?.Value);
        Assert.Equal(200, Gateway.StatusOf(await devices.Revoke(deviceId, None)));
        Assert.True(sessions.IsDeviceRevoked(deviceId));
        Assert.Equal(200, Gateway.StatusOf(await devices.Activate(deviceId, None)));
        // Delete marks the device as deleted in the store; the desktop delete after it runs that
        // path as well, and its result is not checked.
        Assert.Equal(200, Gateway.StatusOf(await devices.Delete(deviceId, None)));
        Assert.True(sessions.IsDeviceDeleted(deviceId));
        await pairing.DesktopDeleteDevice(deviceId, null, None);
    }

    [Fact]
    public async Task Revoked_device_stays_revoked_when_it_pairs_over_the_lan()
    {
        var (_, sessions, user) = await Gateway.SignInAsync();
        var repo = Gateway.Repository();
        var deviceId = Gateway.Unique("dev");
        var phone = Gateway.With(new PairingController(repo, sessions));
        // Replaces the loopback address that With set, so the request comes from a private LAN
        // address when it sends the LAN-DIRECT pairing token.
        phone.HttpContext.Connection.RemoteIpAddress = System.Net.IPAddress.Parse("192.168.1.20");
        // LAN-DIRECT is sent in place of a token from Create, and the first pairing from this
        // address succeeds.
        var first = await phone.Complete(new CompletePairingRequest("LAN-DIRECT", deviceId, "هاتف اختبار"), None);
        Assert.True(Assert.IsType<CompletePairingResponse>(((ObjectResult)first.Result!).Value).Paired);

        // Once the admin revokes the device, pairing again with the same id must be refused with
        // 401 and must not clear the revocation.
        Assert.Equal(200, Gateway.StatusOf(await Gateway.With(new DevicesController(repo, sessions), user).Revoke(deviceId, None)));
        var again = await phone.Complete(new CompletePairingRequest("LAN-DIRECT", deviceId, "هاتف اختبار"), None);
        Assert.IsType<UnauthorizedObjectResult>(again.Result);
        Assert.True(sessions.IsDeviceRevoked(deviceId));

        // A login that carries LAN-DIRECT as its pairing token for the revoked device must also
        // give 401 and leave the flag set.
        var login = await Gateway.With(new AuthController(repo, sessions)).Login(new LoginRequest(Gateway.AdminUser, Gateway.AdminPassword, deviceId, PairingToken: "LAN-DIRECT"), None);
        Assert.IsType<UnauthorizedObjectResult>(login.Result);
        Assert.True(sessions.IsDeviceRevoked(deviceId));
    }

    [Fact]
    public async Task Mobile_permissions_admin()
    {
        var (_, sessions, user) = await Gateway.SignInAsync();
        var name = Gateway.Unique("clerk");
        // Adds the role by name only when no role with id 2 exists. The next insert then makes
        // sure a row with RoleID 2 exists, and IGNORE keeps it from failing when one already does.
        Gateway.Scalar("INSERT INTO roles (RoleName) SELECT 'كاشير' WHERE NOT EXISTS (SELECT 1 FROM roles WHERE RoleID = 2)");
        Gateway.Scalar("INSERT IGNORE INTO roles (RoleID, RoleName) VALUES (2, 'كاشير')");
        // The clerk gets an empty password hash and a unique name, so the SELECT below finds
        // exactly this row.
        Gateway.Scalar("INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive) VALUES (@n, @n, '', 2, 1)", ("@n", name));
        var targetId = Convert.ToInt32(Gateway.Scalar("SELECT UserID FROM users WHERE UserName = @n", ("@n", name)));

        var auth = Gateway.With(new AuthController(Gateway.Repository(), sessions), user);
        var mine = await auth.Permissions(None);
        // Read with the admin in context, the caller's own permissions must include managing
        // devices.
        Assert.True(Gateway.Json(((ObjectResult)mine.Result!).Value).GetProperty("canManageDevices").GetBoolean());
        var all = await auth.UsersPermissions(None);
        Assert.Contains((IReadOnlyList<UserPermissionsProfileDto>)((ObjectResult)all.Result!).Value!, p => p.UserId == targetId);

        // Only CanViewJournals and CanCreateJournal are set in the request; the returned profile
        // shows flags left out, such as CanPostJournal, staying false.
        var updated = await auth.UpdateUserPermissions(targetId, new UpdateUserMobilePermissionsRequest(CanViewJournals: true, CanCreateJournal: true), None);
        var profile = (UserPermissionsProfileDto)((ObjectResult)updated.Result!).Value!;
        Assert.True(profile.Permissions.CanViewJournals);
        Assert.True(profile.Permissions.CanCreateJournal);
        Assert.False(profile.Permissions.CanPostJournal);
    }

    [Fact]
    public async Task Dashboard_and_notifications()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var dashboard = Gateway.With(new DashboardController(Gateway.Repository()), user);
        var summary = Gateway.Ok(await dashboard.Get(None));
        // These lower bounds rest on the seeded database holding at least one store and producing
        // at least one notification.
        Assert.True(summary.GetProperty("storesCount").GetInt32() >= 1);
        var notes = Gateway.Ok(await dashboard.Notifications(None));
        Assert.True(notes.GetProperty("totalCount").GetInt32() >= 1);
    }

    [Fact]
    public async Task Accounts_and_parties()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var accounts = Gateway.With(new AccountsController(Gateway.Repository()), user);
        // List and ListParents must both return rows from the seeded accounts table.
        Assert.True(Gateway.Ok(await accounts.List(null, ct: None)).GetProperty("items").GetArrayLength() > 0);
        Assert.True(Gateway.Ok(await accounts.ListParents(None)).GetArrayLength() > 0);

        // The seeded account with code 327 is the parent. The new sub-account's code is built
        // under it, so it starts with 327, and UpdateAccount must answer with the same id.
        var parentId = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '327'"));
        var created = Gateway.Ok(await accounts.CreateSubAccount(new CreateSubAccountRequest(parentId, Gateway.Unique("مصروف")), None));
        var accountId = created.GetProperty("id").GetInt32();
        Assert.StartsWith("327", created.GetProperty("code").GetString());
        var edited = Gateway.Ok(await accounts.UpdateAccount(accountId, new UpdateAccountRequest(Gateway.Unique("مصروف معدل"), Notes: "ملاحظة"), None));
        Assert.Equal(accountId, edited.GetProperty("id").GetInt32());

        // Both statements run over the last 30 days up to today. The account statement must echo
        // the requested account, and the statement for the account with code 134101 must list at
        // least one cash box.
        var today = DateOnly.FromDateTime(DateTime.Today);
        Assert.Equal(accountId, Gateway.Ok(await accounts.Statement(accountId, today.AddDays(-30), today, null, None)).GetProperty("account").GetProperty("id").GetInt32());
        var cashBoxId = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '134101'"));
        Assert.True(Gateway.Ok(await accounts.CashBoxStatement(cashBoxId, today.AddDays(-30), today, null, None)).GetProperty("cashBoxes").GetArrayLength() > 0);
        // The user sales report for today must return at least one user row.
        Assert.True(Gateway.Ok(await accounts.UserSalesReport(null, today, today, None)).GetProperty("users").GetArrayLength() > 0);

        var partyName = Gateway.Unique("زبون");
        // A customer created with an opening amount of 500 shows a balance of 500, and editing it
        // with 700 shows 700. So the edit replaces the opening amount rather than adding to it,
        // which would give 1200.
        var party = Gateway.Ok(await accounts.CreateParty(new SaveQuickPartyAccountRequest("customer", partyName, Gateway.Unique("07"), OpeningAmount: 500m), None));
        var partyId = party.GetProperty("accountId").GetInt32();
        Assert.Equal(500m, party.GetProperty("currentBalance").GetDecimal());
        var partyEdited = Gateway.Ok(await accounts.UpdateParty(partyId, new SaveQuickPartyAccountRequest("customer", partyName + " م", Gateway.Unique("07"), OpeningAmount: 700m), None));
        Assert.Equal(700m, partyEdited.GetProperty("currentBalance").GetDecimal());
        // Searching by the party's unique name must find it both in the customer list and in the
        // debts report.
        Assert.Contains(Gateway.Ok(await accounts.ListParties("customer", partyName, 120, None)).EnumerateArray(), p => p.GetProperty("accountId").GetInt32() == partyId);
        Assert.Contains(Gateway.Ok(await accounts.DebtsReport(null, partyName, 250, None)).GetProperty("items").EnumerateArray(), p => p.GetProperty("accountId").GetInt32() == partyId);
    }

    [Fact]
    public async Task Journal_entries()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var journals = Gateway.With(new JournalsController(Gateway.Repository()), user);
        Assert.True(Gateway.Ok(await journals.Lookups(None)).GetProperty("accounts").GetArrayLength() > 0);
        var expense = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '3272'"));
        var cash = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '134101'"));
        // Builds a balanced two-line entry: the amount is debited to the account with code 3272
        // and credited to the account with code 134101.
        SaveJournalEntryRequest Entry(decimal amount, string notes) => new(null, notes, null, null, null, null, true,
            new[] { new JournalLineInputDto(expense, amount, 0), new JournalLineInputDto(cash, 0, amount) });

        var notes = Gateway.Unique("قيد");
        var created = Gateway.Ok(await journals.Create(Entry(250m, notes), None));
        var id = created.GetProperty("header").GetProperty("regHeadId").GetInt32();
        // The new entry must be found again by its unique notes text and then by its id.
        Assert.Contains(Gateway.Ok(await journals.List(notes, ct: None)).EnumerateArray(), e => e.GetProperty("regHeadId").GetInt32() == id);
        Assert.Equal(id, Gateway.Ok(await journals.Detail(id, None)).GetProperty("header").GetProperty("regHeadId").GetInt32());
        // Updating to 300 replaces the lines. After posting, regs_b holds 2 lines with 300 on each
        // side, not the 4 lines totalling 550 that appended lines would give.
        Gateway.Ok(await journals.Update(id, Entry(300m, notes), None));
        var posted = Gateway.Ok(await journals.PostDraft(id, None));
        // PostDraft posts the draft, and the test checks this through the status text in the
        // returned header.
        Assert.Equal("دائمي", posted.GetProperty("header").GetProperty("status").GetString());
        var totals = Gateway.JournalTotals(id);
        Assert.Equal((300m, 300m, 2), totals);

        // A second entry is created only to be deleted; afterwards no regs_h row with its id may
        // remain.
        var other = Gateway.Ok(await journals.Create(Entry(10m, Gateway.Unique("قيد")), None)).GetProperty("header").GetProperty("regHeadId").GetInt32();
        Assert.Equal(200, Gateway.StatusOf(await journals.Delete(other, None)));
        Assert.Equal(0L, Convert.ToInt64(Gateway.Scalar("SELECT COUNT(*) FROM regs_h WHERE RegHeadID = @id", ("@id", other))));
    }

    [Fact]
    public async Task Vouchers_expenses_and_revenues()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var vouchers = Gateway.With(new VouchersController(Gateway.Repository()), user);
        Assert.True(Gateway.Ok(await vouchers.Lookups(None)).GetProperty("expenseCategories").GetArrayLength() > 0);
        var expense = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '3272'"));
        var revenue = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '492'"));
        var cash = Convert.ToInt32(Gateway.Scalar("SELECT AccountID FROM accounts WHERE AccountCode = '134101'"));

        // Type 1 is sent with the expense account and type 2 with the revenue account, both
        // against the cash account. Each has a unique ClientOperationKey and names its entry
        // screen in EntrySource.
        var payment = Gateway.Ok(await vouchers.Create(new CreateVoucherRequest(1, expense, cash, 120m, "كهرباء", ClientOperationKey: Gateway.Unique("v"), EntrySource: "FrmExpenseEntry"), None));
        var paymentId = payment.GetProperty("voucherId").GetInt32();
        var receipt = Gateway.Ok(await vouchers.Create(new CreateVoucherRequest(2, revenue, cash, 80m, "سكراب", ClientOperationKey: Gateway.Unique("v"), EntrySource: "FrmRevenueEntry"), None));
        Assert.Contains(Gateway.Ok(await vouchers.List(ct: None)).EnumerateArray(), v => v.GetProperty("voucherId").GetInt32() == paymentId);
        Assert.Equal(120m, Gateway.Ok(await vouchers.Detail(paymentId, None)).GetProperty("amount").GetDecimal());
        // Update changes the payment from 120 to 150 and must answer with the new amount.
        Assert.Equal(150m, Gateway.Ok(await vouchers.Update(paymentId, new UpdateVoucherRequest(expense, cash, 150m, "كهرباء معدل"), None)).GetProperty("amount").GetDecimal());

        // For both vouchers, the newest journal entry with source type Sanad and the voucher's id
        // must balance and be above zero; MAX picks the latest entry if there is more than one.
        foreach (var id in new[] { paymentId, receipt.GetProperty("voucherId").GetInt32() })
        {
            var regHeadId = Convert.ToInt64(Gateway.Scalar("SELECT MAX(RegHeadID) FROM regs_h WHERE SourceDocType = 'Sanad' AND SourceDocID = @id", ("@id", id)));
            var (debit, credit, _) = Gateway.JournalTotals(regHeadId);
            Assert.Equal(debit, credit);
            Assert.True(debit > 0);
        }
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The expenses and revenues report over yesterday and today must answer 200.
        Assert.Equal(200, Gateway.StatusOf(await vouchers.ExpensesRevenuesReport(today.AddDays(-1), today, None)));
    }

    [Fact]
    public async Task Sales_and_purchase_invoices()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        // Ten units in stock leave room for the sale of 2 below.
        var (itemUnitId, code) = await CreateItemAsync(user, 10m);
        var invoices = Gateway.With(new InvoicesController(Gateway.Repository()), user);
        Assert.True(Gateway.Ok(await invoices.Lookups(None)).GetProperty("stores").GetArrayLength() > 0);

        // Sale builds a one-line invoice of quantity × price for the new item, with the other
        // arguments left at null or zero.
        CreateSalesInvoiceRequest Sale(decimal qty, decimal price) => new(null, 0, null, null, null, null, 1, null, null, 0m, 0m, 0m, null,
            new[] { new SalesInvoiceLineInput(itemUnitId, code, null, qty, price) });
        var key = Gateway.Unique("sale");
        // Both CreateSales calls carry the same Idempotency-Key header. The second must return the
        // same invoice, and the header's key must come back as clientOperationKey.
        invoices.HttpContext.Request.Headers["Idempotency-Key"] = key;
        var first = Gateway.Ok(await invoices.CreateSales(Sale(2m, 1500m), None));
        var replay = Gateway.Ok(await invoices.CreateSales(Sale(2m, 1500m), None));
        var invoiceId = first.GetProperty("header").GetProperty("invoiceId").GetInt32();
        Assert.Equal(invoiceId, replay.GetProperty("header").GetProperty("invoiceId").GetInt32());
        Assert.Equal(key, first.GetProperty("header").GetProperty("clientOperationKey").GetString());
        var saleJournal = first.GetProperty("header").GetProperty("regHeadId").GetInt32();
        // The sale's journal must balance. The test expects its debits to be 3000 for 2 × 1500,
        // plus 2000, which equals the 2 units at the item's purchase price of 1000.
        var (debit, credit, _) = Gateway.JournalTotals(saleJournal);
        Assert.Equal(debit, credit);
        Assert.Equal(3000m + 2000m, debit);

        // The purchase reuses the sale request shape with its own ClientOperationKey, and its net
        // amount must be 5 × 900 = 4500.
        var purchase = Gateway.Ok(await invoices.CreatePurchase(Sale(5m, 900m) with { ClientOperationKey = Gateway.Unique("pur") }, None));
        Assert.Equal(4500m, purchase.GetProperty("header").GetProperty("netAmount").GetDecimal());

        // Editing the sale to 3 units at 1500 must give a net amount of 4500. The newest journal
        // for the invoice must still balance.
        var edit = new UpdateInvoiceRequest(Gateway.Unique("edit"), 0, null, null, null, null, 1, null, null, 0m, 0m, 0m, null,
            new[] { new SalesInvoiceLineInput(itemUnitId, code, null, 3m, 1500m) });
        Assert.Equal(4500m, Gateway.Ok(await invoices.UpdateInvoice(invoiceId, edit, None)).GetProperty("header").GetProperty("netAmount").GetDecimal());
        Assert.Equal(invoiceId, Gateway.Ok(await invoices.Detail(invoiceId, None)).GetProperty("header").GetProperty("invoiceId").GetInt32());
        Assert.Contains(Gateway.Ok(await invoices.List(null, ct: None)).GetProperty("items").EnumerateArray(), i => i.GetProperty("invoiceId").GetInt32() == invoiceId);
        var editedJournal = Convert.ToInt64(Gateway.Scalar("SELECT MAX(RegHeadID) FROM regs_h WHERE SourceDocType = 'Invoice' AND SourceDocID = @id", ("@id", invoiceId)));
        var edited = Gateway.JournalTotals(editedJournal);
        Assert.Equal(edited.Debit, edited.Credit);
    }

    [Fact]
    public async Task Sale_without_negative_stock_permission_counts_repeated_lines_together()
    {
        var (_, sessions, user) = await Gateway.SignInAsync();
        // The item starts with 3 units in stock.
        var (itemUnitId, code) = await CreateItemAsync(user, 3m);
        var name = Gateway.Unique("clerk");
        Gateway.Scalar("INSERT IGNORE INTO roles (RoleID, RoleName) VALUES (2, 'كاشير')");
        Gateway.Scalar("INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive) VALUES (@n, @n, '', 2, 1)", ("@n", name));
        var clerkId = Convert.ToInt32(Gateway.Scalar("SELECT UserID FROM users WHERE UserName = @n", ("@n", name)));
        // An empty permissions request saves the request's defaults for the clerk; the test's
        // premise is that these do not allow selling into negative stock.
        await Gateway.With(new AuthController(Gateway.Repository(), sessions), user).UpdateUserPermissions(clerkId, new UpdateUserMobilePermissionsRequest(), None);
        // The invoices controller runs as the clerk, built directly as a SessionUser with role 2
        // rather than signed in.
        var invoices = Gateway.With(new InvoicesController(Gateway.Repository()), new SessionUser(clerkId, name, name, 2));

        // Both lines are for the same item. With a second line of 2 the sale needs 2 + 2 = 4
        // against 3 in stock, so it must be refused even though each line alone fits, and the
        // stock stays 3. With 1 it needs 3, goes through and leaves 0.
        CreateSalesInvoiceRequest Sale(decimal second) => new(Gateway.Unique("sale"), 0, null, null, null, null, 1, null, null, 0m, 0m, 0m, null,
            new[] { new SalesInvoiceLineInput(itemUnitId, code, null, 2m, 1500m), new SalesInvoiceLineInput(itemUnitId, code, null, second, 1500m) });
        Assert.NotEqual(200, Gateway.StatusOf(await invoices.CreateSales(Sale(2m), None)));
        var inventory = Gateway.With(new InventoryController(Gateway.Repository()), user);
        Assert.Equal(3m, Gateway.Ok(await inventory.ItemDetails(itemUnitId, None)).GetProperty("item").GetProperty("quantity").GetDecimal());

        Gateway.Ok(await invoices.CreateSales(Sale(1m), None));
        Assert.Equal(0m, Gateway.Ok(await inventory.ItemDetails(itemUnitId, None)).GetProperty("item").GetProperty("quantity").GetDecimal());
    }

    [Fact]
    public async Task Inventory_and_items()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var inventory = Gateway.With(new InventoryController(Gateway.Repository()), user);
        Assert.True(Gateway.Ok(await inventory.QuickItemsLookups(None)).GetProperty("units").GetArrayLength() > 0);
        Assert.True(Gateway.Ok(await inventory.Stores(None)).GetArrayLength() > 0);
        // The new item holds 4 units, which item details and the movement report's closing
        // quantity must both show.
        var (itemUnitId, code) = await CreateItemAsync(user, 4m);

        Assert.Equal(4m, Gateway.Ok(await inventory.ItemDetails(itemUnitId, None)).GetProperty("item").GetProperty("quantity").GetDecimal());
        Assert.Contains(Gateway.Ok(await inventory.Stock(code, null, ct: None)).GetProperty("items").EnumerateArray(), i => i.GetProperty("itemUnitId").GetInt32() == itemUnitId);
        // The barcode lookup is given the item code, and the test expects it to find the same
        // unit.
        Assert.Equal(itemUnitId, Gateway.Ok(await inventory.LookupByBarcode(code, null, null, None)).GetProperty("item").GetProperty("itemUnitId").GetInt32());
        Assert.Equal(4m, Gateway.Ok(await inventory.ItemMovementReport(itemUnitId, ct: None)).GetProperty("closingQuantity").GetDecimal());
        Assert.Equal(200, Gateway.StatusOf(await inventory.ValuationReport(ct: None)));

        var newName = Gateway.Unique("صنف معدل");
        // UpdateItem sets name, code, category 1, unit 1 and both prices. UpdateItemPrices then
        // changes only the first sale price, from 1600 to 1700.
        Assert.Equal(newName, Gateway.Ok(await inventory.UpdateItem(itemUnitId, new UpdateStockItemRequest(newName, code, CategoryId: 1, UnitId: 1, PurPrice: 1000m, SalePrice1: 1600m), None)).GetProperty("item").GetProperty("name").GetString());
        Assert.Equal(1700m, Gateway.Ok(await inventory.UpdateItemPrices(itemUnitId, new UpdateItemUnitPricesRequest(1700m), None)).GetProperty("item").GetProperty("salePrice").GetDecimal());

        // An item created with zero stock must be deletable.
        var (emptyUnitId, _) = await CreateItemAsync(user, 0m);
        Assert.True(Gateway.Ok(await inventory.DeleteItem(emptyUnitId, None)).GetProperty("deleted").GetBoolean());
    }

    [Fact]
    public async Task Stock_counts()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        // Opening stock is 6 at a purchase price of 500, and counting 8 makes a surplus of 2. That
        // surplus is valued at 2 × 500 = 1000 in the preview, in the posted count and on both
        // sides of its journal.
        var (itemUnitId, _) = await CreateItemAsync(user, 6m, purPrice: 500m);
        var counts = Gateway.With(new StockCountsController(Gateway.Repository()), user);
        // Opens a count session on store 1, which Sessions must list and ReleaseSession releases
        // at the end.
        var session = Gateway.Ok(await counts.OpenSession(new OpenStockCountSessionRequest(1, "جرد اختبار"), None));
        Assert.Equal(1, session.GetProperty("storeId").GetInt32());
        Assert.True(Gateway.Ok(await counts.Sessions(1, None)).GetProperty("sessions").GetArrayLength() > 0);

        var preview = Gateway.Ok(await counts.Preview(new StockCountPreviewRequest(1, new[] { new StockCountLineInput(itemUnitId, 8m) }), None));
        Assert.Equal(1000m, preview.GetProperty("totalPlusCost").GetDecimal());
        var posted = Gateway.Ok(await counts.Post(new PostStockCountRequest(1, Gateway.Unique("sc"), "جرد", new[] { new StockCountLineInput(itemUnitId, 8m) }), None));
        Assert.Equal(1000m, posted.GetProperty("plusCost").GetDecimal());
        var (debit, credit, _) = Gateway.JournalTotals(posted.GetProperty("regHeadIdPlus").GetInt32());
        Assert.Equal((1000m, 1000m), (debit, credit));
        Assert.Equal(200, Gateway.StatusOf(await counts.ReleaseSession(1, None)));
    }

    [Fact]
    public void System_desktop_shortcut()
    {
        // The shortcut file takes its URL from the request's scheme and host, so both are set here
        // and must appear in the APP_URL line with a trailing slash.
        var system = Gateway.With(new SystemController(Gateway.Repository()));
        system.HttpContext.Request.Scheme = "http";
        system.HttpContext.Request.Host = new Microsoft.AspNetCore.Http.HostString("127.0.0.1:5078");
        var file = Assert.IsType<FileContentResult>(system.DownloadDesktopShortcut(null));
        Assert.Equal("Melrolia-Desktop-App-Shortcut.bat", file.FileDownloadName);
        Assert.Contains("set \"APP_URL=http://127.0.0.1:5078/\"", System.Text.Encoding.UTF8.GetString(file.FileContents));
    }
}

/// <summary>
/// Sends chat questions to the assistant as the admin, and in one case as a new clerk. Each test
/// checks the intent kind chosen and, where an account is resolved, its name.
/// </summary>
public class AssistantTests
{
    [Fact]
    public async Task Ai_bootstrap_and_chat_answer_from_the_database()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var ai = Gateway.With(new AiAssistantController(Gateway.Repository()), user);
        // Bootstrap's company name must match the fixed name held in the seeded data.
        Assert.Equal("Melrolia", Gateway.Ok(await ai.Bootstrap(CancellationToken.None)).GetProperty("companyName").GetString());

        var question = "ما هي ديون الزبائن المستحقة لنا (الذمم المدينة)؟";
        // Message and Prompt carry the same text, and the debts question must be classed as
        // debts_report.
        var answer = Gateway.Ok(await ai.Chat(new MobileAiChatRequest(Message: question, Prompt: question), CancellationToken.None));
        Assert.Equal("debts_report", answer.GetProperty("intentKind").GetString());

        // A balance question naming a seeded account must be classed as account_lookup and resolve
        // to that account's name.
        var account = Gateway.Ok(await ai.Chat(new MobileAiChatRequest(Message: "شكد رصيد زبون نقدي", Prompt: "شكد رصيد زبون نقدي"), CancellationToken.None));
        Assert.Equal("account_lookup", account.GetProperty("intentKind").GetString());
        Assert.Equal("زبون نقدي", account.GetProperty("resolvedAccountName").GetString());
    }

    [Fact]
    public async Task Chat_price_question_starting_with_how_much_is_not_read_as_an_account()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var ai = Gateway.With(new AiAssistantController(Gateway.Repository()), user);
        // A price question about a unique, nonexistent item name must not fall through to
        // account_not_found as if the name were an account.
        var question = "شكد سعر " + Gateway.Unique("سكر");
        var answer = Gateway.Ok(await ai.Chat(new MobileAiChatRequest(Message: question, Prompt: question), CancellationToken.None));
        Assert.NotEqual("account_not_found", answer.GetProperty("intentKind").GetString());
    }

    [Fact]
    public async Task Chat_asking_for_his_mobile_number_answers_with_the_account_contact_info()
    {
        var (_, _, user) = await Gateway.SignInAsync();
        var ai = Gateway.With(new AiAssistantController(Gateway.Repository()), user);
        var question = "شنو رقم موبايله؟";
        // ContextAccountId 5 supplies the account the question refers to, and asking for its
        // mobile number must be classed as account_contact_info.
        var answer = Gateway.Ok(await ai.Chat(new MobileAiChatRequest(Message: question, ContextAccountId: 5, Prompt: question), CancellationToken.None));
        Assert.Equal("account_contact_info", answer.GetProperty("intentKind").GetString());
    }

    [Fact]
    public async Task Chat_about_the_context_account_needs_an_account_permission()
    {
        var name = Gateway.Unique("clerk");
        Gateway.Scalar("INSERT IGNORE INTO roles (RoleID, RoleName) VALUES (2, 'كاشير')");
        Gateway.Scalar("INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive) VALUES (@n, @n, '', 2, 1)", ("@n", name));
        var clerkId = Convert.ToInt32(Gateway.Scalar("SELECT UserID FROM users WHERE UserName = @n", ("@n", name)));
        // The clerk is inserted by SQL with no permissions saved and is used directly, without
        // sign-in. A question about context account 5 must therefore come back as
        // permission_denied.
        var ai = Gateway.With(new AiAssistantController(Gateway.Repository()), new SessionUser(clerkId, name, name, 2));

        var question = "شكد علي " + Gateway.Unique("x");
        var answer = Gateway.Ok(await ai.Chat(new MobileAiChatRequest(Message: question, ContextAccountId: 5, Prompt: question), CancellationToken.None));
        Assert.Equal("permission_denied", answer.GetProperty("intentKind").GetString());
    }
}
