/*
 * Runs the hosted app against temporary folders and checks three things. A fresh key stays
 * unactivated after bad codes. A stored key containing a non-digit is replaced and its activation
 * cleared. Receipts are refused before activation. Each test creates TempFolders before the
 * factory, so the app's registry reads go to that test's folder.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Win32;

public class ActivationTests
{
    private sealed record ActivationState(string Key, bool IsActivated);

    [Fact]
    public async Task NewKeyIsNotActivatedAndWrongOrEmptyCodesKeepItSo()
    {
        using var folders = new TempFolders();
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();

        var state = await client.GetFromJsonAsync<ActivationState>("/activation");
        // A generated key is five or six digits.
        Assert.Matches("^[0-9]{5,6}$", state!.Key);
        Assert.False(state.IsActivated);
        // Neither an eight-digit guess nor an empty code activates the key, and each post answers
        // false.
        foreach (var code in new[] { "12345678", "" })
        {
            var response = await client.PostAsync("/activation?code=" + code, null);
            Assert.False(await response.Content.ReadFromJsonAsync<bool>());
        }
        // Record equality compares Key and IsActivated, so this also proves the key was not
        // regenerated.
        Assert.Equal(state, await client.GetFromJsonAsync<ActivationState>("/activation"));
    }

    [Fact]
    public async Task StoredKeyWithNonDigitIsReplacedAndActivationReset()
    {
        using var folders = new TempFolders();
        // Seeds a non-digit key that is marked activated and has a stored code, before the app
        // reads the subkey.
        using (var seeded = Registry.CurrentUser.CreateSubKey(@"Software\EltarelSystem")!)
        {
            seeded.SetValue("Key", "12A45", RegistryValueKind.String);
            seeded.SetValue("IsActivated", "1", RegistryValueKind.String);
            seeded.SetValue("ActivationCode", "12345678", RegistryValueKind.String);
        }
        using var factory = new WebApplicationFactory<Program>();

        var state = await factory.CreateClient().GetFromJsonAsync<ActivationState>("/activation");

        Assert.Matches("^[0-9]{5,6}$", state!.Key);
        using var stored = Registry.CurrentUser.CreateSubKey(@"Software\EltarelSystem")!;
        // The key reported by the endpoint is the one now stored.
        Assert.Equal(state.Key, stored.GetValue("Key"));
        Assert.Equal("0", stored.GetValue("IsActivated"));
        // GetValue returns null when the value's file is gone, so the stored code was deleted.
        Assert.Null(stored.GetValue("ActivationCode"));
    }

    [Fact]
    public async Task ReceiptIsRefusedWhileNotActivated()
    {
        using var folders = new TempFolders();
        using var factory = new WebApplicationFactory<Program>();

        var response = await factory.CreateClient().GetFromJsonAsync<ImenReceiptResponse>("/imen/receipt?barcode=A1");

        Assert.False(response!.Success);
        // This is the same message that Program returns while not activated.
        Assert.Equal("سرویس فعال نشده است.", response.Message);
        Assert.Null(response.Receipt);
    }
}
