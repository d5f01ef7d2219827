namespace HotK2BinObj
{
}
