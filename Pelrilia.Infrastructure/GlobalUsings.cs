global using Pelrilia.Infrastructure.Persistence.Configuration;
