/// <summary>
/// Parses argument text into a build command, updating the context and working directory by ref;
/// Validate checks strictly or not.
/// </summary>
internal interface IArgumentParser {
    FileAccessFlags ParseArguments(string arguments, ref ParseContext context, PathResolver resolver, ref string workingDirectory, out BuildCommand command, out int position);
    ParsedBuildMessage Validate(bool strict);
}
