namespace RalveDor.AppClasses.Activation
{
}
