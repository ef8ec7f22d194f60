/// <summary>
/// Lets any implementing type expose and replace its source coordinates.
/// </summary>
public interface IPositioned
{
	ZalmeZa.SourceCoordinates SourceLocation { get; set; }
}
