namespace MELROVAN.Core;

/// <summary>
/// The stock of one delivery platform as DeliveryTransfers moves it.
/// </summary>
public interface IDeliveryInventory
{
    DeliveryStock Read(int itemId);
    int Remove(int itemId, int count, out int inc);
    int Add(int itemId, int count, int inc);
}
