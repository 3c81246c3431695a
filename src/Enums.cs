/*
 * Declares list layout choices, plus internal enums with fixed numeric values for revocation
 * checks, allocation method, state actions, UI context and choices.
 */
using ResX = ReSI_Resources.Properties.Resources;
using System.Collections.Generic;

namespace ReSI
{
  public enum LayoutStyle
  {
    List,
    ListDetails,
    IconList,
    IconListDetails
  }

  public enum FileExchangeLayoutStyle
  {
    List,
    IconList
  }

  internal enum RevocationCheckFlags
  {
    None = 0,
    WholeChain = 1
  }

  internal enum AllocMethod
  {
    HGlobal,
    CoTaskMem
  }

  internal enum StateAction
  {
    Ignore = 0,
    Verify = 1,
    Close = 2,
    AutoCache = 3,
    AutoCacheFlush = 4
  }

  internal enum UIContext
  {
    Execute = 0,
    Install = 1
  }

  /// <summary>
  /// Numbering starts at 1, so default(UiChoice) is 0 and matches no member.
  /// </summary>
  internal enum UiChoice
  {
    All = 1,
    NoUI = 2,
    NoBad = 3,
    NoGood = 4
  }

  internal enum UnionChoice
  {
    File = 1,
    Catalog = 2,
    Blob = 3,
    Signer = 4,
    Cert = 5
  }
}
