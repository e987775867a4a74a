/*
 * Hands callers a new Android Ble through IBle; the helper only builds a NotImplementedException.
 */
using System;
using Plugin.Selbetia.Ble.Abstractions;

namespace Plugin.Selbetia.Ble
{
  public class CrossBle
  {
    public static IBle Createble()
    {
      return new Ble();
    }

    internal static Exception NotImplementedInReferenceAssembly()
    {
      return new NotImplementedException("發生錯誤");
    }
  }
}
