/// <summary>
/// Groups a readiness check, untyped state access and a reset into one contract.
/// </summary>
internal interface IStateProvider
{
  bool IsReady();

  object GetState();

  void Reset();
}
