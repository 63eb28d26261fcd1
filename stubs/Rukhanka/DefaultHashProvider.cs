// Stand-in for the Rukhanka animation package (third-party): just what this project calls.
// The project only derives its RukhankaHashProvider from this class and calls none of its members.
public class DefaultHashProvider
{
}
