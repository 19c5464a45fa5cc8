// Stands in for a card reader's card: puts a virtual tachograph company card into a vpcd reader.
// Usage: VirtualTachoCard PORT SERIAL [CARDNUMBER VALIDFROM EXPIRY]
//   SERIAL is the 24 bytes of EF_ICC after its clock-stop byte, as 48 hex digits; without a card
//   number the card has no DF Tachograph_G2. Dates are yyyy-MM-dd (UTC). The card stays in until
//   this program ends.
using VirtualTachoCard;

if (args.Length is not (2 or 5))
{
    Console.Error.WriteLine("usage: VirtualTachoCard PORT SERIAL [CARDNUMBER VALIDFROM EXPIRY]");
    return 2;
}
DateTime Utc(string s) => DateTime.SpecifyKind(DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
using var card = args.Length == 5
    ? VirtualCard.Insert(int.Parse(args[0]), args[1], args[2], Utc(args[3]), Utc(args[4]))
    : VirtualCard.Insert(int.Parse(args[0]), args[1]);
Console.WriteLine($"card inserted on port {args[0]}; stop this program to take it out");
card.Removed.Wait();
return 0;
