namespace Mibevan.Core.Services;
