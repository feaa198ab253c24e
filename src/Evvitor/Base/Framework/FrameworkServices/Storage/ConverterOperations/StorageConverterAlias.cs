// The converter operations name the converter configuration classes as StorageConverter.X.
global using StorageConverter = Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
