using System;
using System.Windows;

namespace WindowTop
{
	public class SettingsSection
	{
		protected void SetValue<T>(T value, ref T propertyValue)
		{
			// Если передается null, то пытаемся создать экземпляр типа по умолчанию
			if (value == null)
			{
				try
				{
					value = Activator.CreateInstance<T>();
				}
				catch (Exception) { }
			}

			// Выход, если не требуется сохранение
			if (value == null && propertyValue == null || (propertyValue != null && propertyValue.Equals(value)))
				return;

			// Установка значений
			propertyValue = value;

			// Сохранение
			SaveValues();
		}

		protected virtual void SaveValues()
		{
			Settings.Save();
		}
	}
}
