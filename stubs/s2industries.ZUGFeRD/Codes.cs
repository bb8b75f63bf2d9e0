// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): the code lists its callers use.
namespace s2industries.ZUGFeRD;

/// <summary>
/// Only Version23 is defined here, whereas the library also names the earlier ZUGFeRD versions.
/// </summary>
public enum ZUGFeRDVersion { Version23 }

public enum ZUGFeRDFormats { CII, UBL }

/// <summary>
/// Only two profiles are defined here, whereas the library also lists others, such as Minimum,
/// Comfort and Extended.
/// </summary>
public enum Profile { Basic, XRechnung }

public enum InvoiceType { Invoice = 380, CreditNote = 381 }

public enum TaxTypes { VAT }

public enum TaxCategoryCodes { S, Z, E, AE, K }

public enum TaxExemptionReasonCodes { VATEX_EU_AE, VATEX_EU_IC }

public enum TaxRegistrationSchemeID { VA, FC }

public enum PaymentMeansTypeCodes { SEPACreditTransfer = 58 }

public enum SubjectCodes { TXD, AAI, AAK }

public enum ElectronicAddressSchemeIdentifiers { EM }

public enum CurrencyCodes { EUR, USD, GBP, CHF, DKK, SEK, NOK, PLN, CZK, HUF, RON, BGN, JPY, CNY, CAD, AUD, NZD, SGD, HKD, INR }

/// <summary>UN/ECE Recommendation 20 units of the app's unit list.</summary>
public enum QuantityCodes { C62, HUR, DAY, WEE, MON, ANN, E48, KGM, GRM, TNE, LTR, MTR, MTK, MTQ, KMT, SET, PR, XBX, XPA, KWH }

/// <summary>ISO 3166-1 alpha-2 country codes.</summary>
public enum CountryCodes
{
    AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE, BF, BG, BH, BI, BJ, BL, BM, BN, BO, BQ,
    BR, BS, BT, BV, BW, BY, BZ, CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ, DK, DM,
    DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM, FO, FR, GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS,
    GT, GU, GW, GY, HK, HM, HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP, KE, KG, KH, KI, KM, KN,
    KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME, MF, MG, MH, MK, ML, MM, MN, MO, MP, MQ,
    MR, MS, MT, MU, MV, MW, MX, MY, MZ, NA, NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM, PA, PE, PF, PG, PH, PK, PL, PM,
    PN, PR, PS, PT, PW, PY, QA, RE, RO, RS, RU, RW, SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV,
    SX, SY, SZ, TC, TD, TF, TG, TH, TJ, TK, TL, TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI,
    VN, VU, WF, WS, YE, YT, ZA, ZM, ZW,
}

internal static class Codes
{
    public static string Of(TaxExemptionReasonCodes code) => code.ToString().Replace('_', '-');

    public static T Parse<T>(string? text, T fallback) where T : struct, Enum
        => Enum.TryParse<T>((text ?? string.Empty).Trim().Replace('-', '_'), ignoreCase: true, out var value) && Enum.IsDefined(value) ? value : fallback;

    public static T? ParseOrNull<T>(string? text) where T : struct, Enum
        => string.IsNullOrWhiteSpace(text) ? null : Parse(text, default(T));
}
