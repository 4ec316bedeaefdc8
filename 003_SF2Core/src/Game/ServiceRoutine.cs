namespace SF2.Core.Game;

/// <summary>A service (shop, church, caravan...) run against its context.</summary>
public delegate void ServiceRoutine(ServiceContext context);
