/*
 * Checks model rules without starting the app. Covered are the required-field message of
 * RegistrationData, Customer parsing from "number;name" lines, SecuTestDeviceInfo built from a
 * semicolon-separated IDN reply, and what AppSettings copies from a registration.
 */
using PC.doc_Connect_Maui.Models;

namespace PC.doc_Connect_Maui.Tests;

/// <summary>
/// The rules in the models that the registration, customer and search jobs rest on.
/// </summary>
public class ModelRulesTests
{
    [Fact]
    public void Registration_names_each_missing_required_field_and_ignores_the_optional_ones()
    {
        // A password of only a space counts as missing, just like the empty company. The expected
        // message therefore names Passwort and Firma, but not the filled E-Mail or
        // Ansprechpartner.
        var data = new RegistrationData { Email = "a@b.example", Password = " ", Company = "", Contact = "Eva" };

        var error = data.GetValidationError();

        Assert.NotNull(error);
        Assert.Contains("Passwort", error);
        Assert.Contains("Firma", error);
        Assert.DoesNotContain("E-Mail", error);
        Assert.DoesNotContain("Ansprechpartner", error);

        data.Password = "secret";
        data.Company = "ACME";
        Assert.Null(data.GetValidationError());
    }

    [Fact]
    public void Customer_line_ending_in_CR_gives_number_and_name()
    {
        // The carriage return left by a CRLF file must not end up in the name.
        var customer = Customer.FromCsvLine("4711;Müller GmbH\r");

        Assert.NotNull(customer);
        Assert.Equal("4711", customer.CustomerNumber);
        Assert.Equal("Müller GmbH", customer.Name);
        Assert.True(customer.IsValid());
    }

    [Theory]
    [InlineData("\r")]
    [InlineData("4711 without separator")]
    public void Customer_line_that_is_blank_or_malformed_gives_null(string line)
    {
        // Both a blank line and a line without ";" give null rather than a customer.
        Assert.Null(Customer.FromCsvLine(line));
    }

    [Fact]
    public void Customer_without_number_is_not_valid()
    {
        // An empty number before ";" still parses into a customer, but IsValid rejects it.
        Assert.False(Customer.FromCsvLine(";Name only")!.IsValid());
    }

    [Fact]
    public void Idn_reply_of_an_S4_family_tester_gives_model_serial_and_software()
    {
        // The reply's fields are maker, model, serial, firmware text and version number. The first
        // field is not kept in any property checked here.
        var device = SecuTestDeviceInfo.FromIdnResponse("/dev/ttyS4", "MAKER;SECUTEST ST;AB123456;V 3.25 / 28.05.21 - 1;3.25");

        Assert.True(device.IsConnected);
        Assert.Equal("/dev/ttyS4", device.PortName);
        Assert.Equal("SECUTEST ST", device.ModelName);
        Assert.Equal("AB123456", device.SerialNumber);
        Assert.Equal("V 3.25 / 28.05.21 - 1", device.FirmwareVersion);
    }

    [Fact]
    public void Idn_reply_of_an_SIII_tester_without_version_number_is_parsed_too()
    {
        // Four fields, without the trailing version number, are enough.
        var device = SecuTestDeviceInfo.FromIdnResponse("COM3", "MAKER;SECUTEST SIII;XY987;V 2.10");

        Assert.True(device.IsConnected);
        Assert.Equal("SECUTEST SIII", device.ModelName);
        Assert.Equal("XY987", device.SerialNumber);
        Assert.Equal("V 2.10", device.FirmwareVersion);
    }

    [Fact]
    public void Idn_reply_without_serial_number_is_not_a_connected_device()
    {
        // A reply with a single field has no serial number, so the device does not count as
        // connected.
        Assert.False(SecuTestDeviceInfo.FromIdnResponse("COM3", "SECUTEST").IsConnected);
    }

    [Fact]
    public void Settings_take_the_company_data_of_a_registration_but_not_its_login()
    {
        var settings = AppSettings.Default();
        settings.SavedEmail = "old@b.example";

        settings.UpdateFromRegistrationData(new RegistrationData
        {
            Email = "new@b.example", Password = "secret", Company = "ACME", Contact = "Eva",
            Street = "Weg 1", Zip = "12345", Location = "Ort", Country = "AT", Phone = "0123",
            PortalUrl = "http://127.0.0.1:5000"
        });

        Assert.Equal(("ACME", "Eva", "Weg 1", "12345", "Ort", "AT", "0123"),
            (settings.Company, settings.Contact, settings.Street, settings.Zip, settings.Location, settings.Country, settings.Phone));
        Assert.Equal("http://127.0.0.1:5000", settings.PortalUrl);
        // Email and Password of the registration are not copied, so SavedEmail keeps its old
        // value.
        Assert.Equal("old@b.example", settings.SavedEmail);
    }
}
