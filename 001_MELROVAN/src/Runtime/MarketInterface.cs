/*
 * Plain data carriers that pass portfolio, market and exchange state to the UI. The types hold
 * fields only, apart from computed properties that derive the return ratio and held candle count
 * through AccountPerformance on every read.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using MELROVAN.Core;

namespace MELROVAN.Runtime;

/// <summary>
/// One open position; the return ratio compares UnrealizedPnL with Margin, and HeldCandles spans
/// OpenTick to CurrentTick.
/// </summary>
internal sealed class PositionSnapshot
{
  public int ItemId; public string Name; public string Direction; public Sprite Icon;
  public int Leverage;
  public decimal Margin,EntryPrice,CurrentPrice,LiquidationPrice,UnrealizedPnL;
  public long OpenTick; public long CurrentTick;
  public decimal? UnrealizedReturnRatio
  {get{return AccountPerformance.UnrealizedReturnRatio(UnrealizedPnL,Margin);}}
  public long HeldCandles{get{return AccountPerformance.HeldCandles(OpenTick,CurrentTick);}}
}

internal sealed class PortfolioSnapshot
{
  public bool Ready;
  /// <summary>
  /// Starts as an empty array, so readers need no null check before the list is filled.
  /// </summary>
  public IReadOnlyList<PositionSnapshot> Positions=Array.Empty<PositionSnapshot>();
}

internal sealed class MarketOption
{
  public int ItemId;public string Name;public Sprite Icon;public bool Enabled;
  public bool HasPosition;
}

internal sealed class ExchangeOffer
{
  public int ItemId;public int Tier;public string Name;public Sprite Icon;public long UnitValue;
}

internal sealed class MarketSnapshot
{
  public bool Ready;public string Status="";
  /// <summary>
  /// Defaults show copper with five-times leverage before the first real snapshot is filled in.
  /// </summary>
  public int ItemId=MarketCatalog.Copper;public string ItemName="铜矿";
  /// <summary>
  /// TransferAvailable is a BigInteger, so it can exceed the range of long.
  /// </summary>
  public Sprite ItemIcon;public int BackpackQuantity;public BigInteger TransferAvailable;
  public bool CanUseDelivery=true;public bool UseDelivery;
  public bool DeliveryBound;public string DeliveryName;
  public decimal AvailableBalance,Equity,UsedMargin,UnrealizedPnL,RealizedPnL,NetPnL;
  public decimal? ReturnRatio;
  public decimal Bid,Ask;public int SelectedLeverage=5;public decimal FeeRate;
  public decimal OpenCost,OpenFee,OrderMargin;
  public bool HasPosition;public string PositionDirection="";public int PositionLeverage;
  public decimal EntryPrice,PositionMargin;public long PositionOpenTick,CurrentTick;
  /// <summary>
  /// With no position held, the margin passed is 0 rather than PositionMargin.
  /// </summary>
  public decimal? UnrealizedReturnRatio
  {get{return AccountPerformance.UnrealizedReturnRatio(UnrealizedPnL,HasPosition?PositionMargin:0m);}}
  /// <summary>
  /// Null when no position is held, instead of a count.
  /// </summary>
  public long? HeldCandles{get{return HasPosition?AccountPerformance.HeldCandles(PositionOpenTick,CurrentTick)
    :null;}}
  public decimal LiquidationPrice;
  public IReadOnlyList<MarketCandle> Candles=Array.Empty<MarketCandle>();
  public string[] RecentEvents=Array.Empty<string>();
  public string PersistenceStatus="";
  public IReadOnlyList<MarketOption> Markets=Array.Empty<MarketOption>();
  public long Deposited,Withdrawn;
  public IReadOnlyList<ExchangeOffer> ExchangeOffers=Array.Empty<ExchangeOffer>();
  public readonly Dictionary<int,int> ExchangeInventory=new Dictionary<int,int>();
  public int ExchangeItemId;public int ExchangeTier;public bool ExchangeUnlocked;
  public decimal ExchangeFeeRate;public int ExchangeBackpackQuantity;
  public decimal BuildingCoinBalance;
  public bool MarketEnabled;public bool ResourcesEditable;
  public IReadOnlyList<MarketOption> ResourceOptions=Array.Empty<MarketOption>();
}
