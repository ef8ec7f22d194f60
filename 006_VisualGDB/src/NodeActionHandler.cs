/// <summary>
/// Event-style delegate that takes a sender and a one-way transform request.
/// </summary>
internal delegate void NodeActionHandler(object sender, OneWayTransformRequest request);
