internal abstract class ModelBase
{
    protected ModelBase()
    {
    }
}
