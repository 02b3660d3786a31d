/*
 * Fixed string codes for three payment methods: cash, card and transfer.
 */
namespace PelriVik.Core.Models;

public static class PaymentMethods
{
    public const string Cash = "CASH";
    public const string Card = "CARD";
    public const string Transfer = "TRANSFER";
}
