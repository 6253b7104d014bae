namespace SmartIntego
{
}
