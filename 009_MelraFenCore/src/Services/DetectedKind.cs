/*
 * Identifier kinds such as SSN, card number and email; Custom covers others.
 */
namespace MelraFen.Core.Services
{
    public enum DetectedKind
    {
        SSN,
        CardNumber,
        Email,
        Phone,
        BirthDate,
        IPAddress,
        AccountNumber,
        Custom
    }
}
