/*
 * Loads a semicolon-separated list of injector records from a text file and finds records by
 * number. The constructor treats the first line as a header and turns each later line into an
 * Injector. Each Injector field stays null when its column is missing, empty or does not parse.
 * TypeString looks up display text for a record's type in the shared InjectorTypeText table.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using static PrileVel.Devices.ValveTester;

namespace ValveTesterApp
{

public class DB
{

public class Injector
{
  
static readonly Char[] Splitter = new Char[] { ';' };

/// <summary>
/// Column order is Number, type code, L, R, on current, off current, gap, gap tolerance; extra
/// columns are ignored.
/// </summary>
public Injector (String line)
{
String[] items = line.Split (Splitter);

if (items.Length != 0)
  if (!String.IsNullOrEmpty (items[0]))
    Number = items[0];
    
Int32 intValue;
if (items.Length > 1)
  if (!String.IsNullOrEmpty (items[1]))
    if (Int32.TryParse (items[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
      Type = (InjectorTypeEnum)(Byte)intValue;

Double doubleValue;
if (items.Length > 2)
  if (!String.IsNullOrEmpty (items[2]))
    if (Double.TryParse (items[2], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      L = 1e-3 * doubleValue;

if (items.Length > 3)
  if (!String.IsNullOrEmpty (items[3]))
    if (Double.TryParse (items[3], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      R = doubleValue;

if (items.Length > 4)
  if (!String.IsNullOrEmpty (items[4]))
    if (Double.TryParse (items[4], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      OnCurrent = doubleValue;

if (items.Length > 5)
  if (!String.IsNullOrEmpty (items[5]))
    if (Double.TryParse (items[5], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      OffCurrent = doubleValue;

if (items.Length > 6)
  if (!String.IsNullOrEmpty (items[6]))
    if (Double.TryParse (items[6], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      Gap = doubleValue;

if (items.Length > 7)
  if (!String.IsNullOrEmpty (items[7]))
    if (Double.TryParse (items[7], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
      GapTolerance = doubleValue;
}

public String Number { get; set; } = null;
public InjectorTypeEnum? Type { get; set; } = null;

public Double? L { get; set; } = null;
public Double? R { get; set; } = null;
public Double? OnCurrent { get; set; } = null;
public Double? OffCurrent { get; set; } = null;
public Double? Gap { get; set; } = null;
public Double? GapTolerance { get; set; } = null;

public String TypeString
{
  get
  {
    // A lifted comparison with a null Type is false, so a null Type, Custom or anything below it
    // yields null rather than "Custom".
    if (Type > InjectorTypeEnum.Custom)
      if (InjectorTypeText.TryGetValue ((InjectorTypeEnum)Type, out String result))
        return result;

    return null;
  }
}

}


public Injector[] Injectors { get; private set; }

public DB (String filename)
{
// Reading stops at end of stream, so every line after the header becomes an Injector, blank lines
// included, with all fields null.
using (StreamReader reader = new StreamReader (filename))
  {
  // The header is read and its split result discarded; only the lines after it are parsed.
  reader.ReadLine ().Split (new Char[] { ';' });

  List <Injector> injectors = new List <Injector> ();
  while (!reader.EndOfStream)
    injectors.Add (new Injector (reader.ReadLine ()));

  Injectors = injectors.ToArray ();
  }
}

public Injector Search (String number)
{
if (Injectors == null)
  return null;
    
// Matching ignores case through ToUpper, and the first match in file order wins. Records with a
// null Number never match.
foreach (Injector injector in Injectors)
  if (injector.Number?.ToUpper () == number.ToUpper ())
    return injector; 

return null;
}

/// <summary>
/// This is a static table shared by all instances. Types not listed here make TypeString return
/// null.
/// </summary>
public static Dictionary <InjectorTypeEnum, String> InjectorTypeText { get; } = new Dictionary<InjectorTypeEnum, String>  
{
{InjectorTypeEnum.Custom         , "Custom"       },
{InjectorTypeEnum._799XXX        , "799XXX"       },
{InjectorTypeEnum._755XXX        , "755XXX"       },
{InjectorTypeEnum._720XXX        , "720XXX"       },
{InjectorTypeEnum._701XXX        , "701XXX"       },
{InjectorTypeEnum.CRI1           , "CRI1"         },
{InjectorTypeEnum.CRI2_18        , "CRI2-18"      },
{InjectorTypeEnum.CRI2_20        , "CRI2-20"      },
{InjectorTypeEnum.CRI_2_2        , "CRI 2.2"      },
{InjectorTypeEnum.CRI1_14        , "CRI1-14"      },
{InjectorTypeEnum.DENSO_3        , "DENSO 3"      },
{InjectorTypeEnum.DENSO_0_5      , "DENSO 0,5"    },
{InjectorTypeEnum._120288scv     , "120288scv"    },
{InjectorTypeEnum._120288ncv     , "120288ncv"    },
{InjectorTypeEnum.DelphiSmart    , "Delphi Smart" },
{InjectorTypeEnum.Delphi_E1      , "Delphi E1"    },
{InjectorTypeEnum.Delphi_E3      , "Delphi E3"    },
{InjectorTypeEnum.Delphi_CR      , "Delphi CR"    },
{InjectorTypeEnum.Cummins_XPI    , "Cummins XPI"  },
};

}

}
