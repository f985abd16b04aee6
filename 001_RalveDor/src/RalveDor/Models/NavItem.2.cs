namespace RalveDor.Models
{
}
