// Stand-in for the maker's library Talrenia.Common: a set of entities seen through their interface,
// over EF Core's DbSet, whose Expression and Provider it hands on so that queries run in the database.
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.EFCore;

public interface IEntitySet<T> : IQueryable<T>
{
    T New();
    void Add(T entity);
    void Remove(T entity);
    void RemoveRange(IEnumerable<T> entities);
    T? Find(params object?[] keyValues);
    ValueTask<T?> FindAsync(params object?[] keyValues);
}

public class EntitySet<T, TEntity> : IEntitySet<T> where TEntity : class, T, new()
{
    private readonly DbSet<TEntity> set;

    public EntitySet(DbSet<TEntity> set)
    {
        this.set = set;
    }

    public Type ElementType => typeof(T);
    public Expression Expression => ((IQueryable)set).Expression;
    public IQueryProvider Provider => ((IQueryable)set).Provider;
    public IEnumerator<T> GetEnumerator() => set.AsEnumerable().Cast<T>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public virtual T New() => new TEntity();
    public virtual void Add(T entity) => set.Add((TEntity)entity!);
    public virtual void Remove(T entity) => set.Remove((TEntity)entity!);
    public virtual void RemoveRange(IEnumerable<T> entities) => set.RemoveRange(entities.Cast<TEntity>());
    public virtual T? Find(params object?[] keyValues) => set.Find(keyValues);
    public virtual async ValueTask<T?> FindAsync(params object?[] keyValues) => await set.FindAsync(keyValues);
}
