namespace Sylevik.Core
{
}
