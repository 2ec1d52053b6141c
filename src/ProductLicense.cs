/*
 * Holds a license key, seat count and product code as a System.ComponentModel.License; the values
 * are set at construction and Dispose does nothing.
 */
using System.ComponentModel;

internal class ProductLicense : System.ComponentModel.License
{
    private string _key;
    private int _quantity;
    private string _name;

    public ProductLicense(string key, int quantity, string name)
    {
        _key = key;
        _quantity = quantity;
        _name = name;
    }

    public override string LicenseKey => _key;

    public string ProductCode => _name;

    public int Seats => _quantity;

    public override void Dispose()
    {
    }
}
