// Hosts a web app that can run as a Windows service, logs through ServiceFileLoggerProvider, and
// serves activation state and receipt lookups. The receipt endpoint calls ImenReceiptService only
// while ActivationRegistry reports activation. Otherwise it returns a response carrying only a
// fixed message.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddWindowsService();
builder.Logging.AddProvider(new ServiceFileLoggerProvider());
// A missing "Imen" connection string becomes empty instead of null.
builder.Services.AddSingleton(new ImenReceiptService(builder.Configuration.GetConnectionString("Imen") ?? string.Empty));
var app = builder.Build();

app.Logger.LogInformation("Activation key {Key}, activated: {IsActivated}", ActivationRegistry.GetOrCreateKey(), ActivationRegistry.IsActivated());

app.MapGet("/activation", () => new { Key = ActivationRegistry.GetOrCreateKey(), IsActivated = ActivationRegistry.IsActivated() });
// The code comes from the query string, and a missing one is stored as empty. The reply is the
// activation state after the attempt.
app.MapPost("/activation", (string? code) =>
{
    ActivationRegistry.SetActivated(code ?? string.Empty);
    return ActivationRegistry.IsActivated();
});
app.MapGet("/imen/receipt", (string? barcode, ImenReceiptService receipts, CancellationToken cancellationToken) =>
    ActivationRegistry.IsActivated()
        ? receipts.GetReceiptAsync(barcode, cancellationToken)
        : Task.FromResult(new ImenReceiptResponse { Message = "سرویس فعال نشده است." }));

app.Run();
