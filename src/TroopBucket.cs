using System;
using System.Collections.Generic;

using UnityEngine;


[System.Serializable]
public class TroopBucket
{
	/// <summary>
	/// The field is readonly, and Unity's serializer skips readonly fields, so this attribute has
	/// no effect on saving.
	/// </summary>
	[SerializeField]
	private readonly TroopData	troopData;
	
	public TroopBucket()
	{
		troopData = new TroopData();
	}
	
	
	/// Тип войск
	public TagEnum Type
	{
		get { return troopData.Type; }
		set { troopData.Type = value; }
	}
	

	/// Количество юнитов данного типа
	public int Count
	{
		get { return troopData.Count; }
		set { troopData.Count = value; }
	}
	

	/// Численность войск данного типа (модификатор силы)
	public int Population
	{
		get
		{
			return troopData.Population;
		}
	}
	
	
	/// <summary>
	/// Функция преобразования бакетов данных о войсках игрока в сериализуемый объект
	/// </summary>
	/// <param name="troopBuckets">Список бакетов данных о войсках игрока</param>
	/// <returns>Сериализуемый список</returns>
	public static object GetSaveObject(List<TroopBucket> troopBuckets)
	{
		// Массив для хранения данных, полученных из списка для сохранения в объекте c# для бэкенда
		Dictionary<string, string>[] troopBucketsSaveObject = new Dictionary<string, string>[troopBuckets.Count];
	
		// Записываем в массив данные из каждого  бакета
		int idx = 0;
		// The output array is sized to the list beforehand, so indexes stay in step with the order
		// of the buckets.
		foreach (TroopBucket troopBucket in troopBuckets)
		{
			// Словарь для каждого бакета с данными о войсках
			Dictionary<string, string> bucketSaveObject = new Dictionary<string, string>();
			
			// Сохраняем в словарь тип войск, количество юнитов и численность в поддерживаемом формате строк
			bucketSaveObject["type"]		= Tag.GetStringFromTag(troopBucket.Type);
			bucketSaveObject["count"]		= troopBucket.Count.ToString();
			// Population is saved but never read back by LoadObject; it is derived from the troop
			// data.
			bucketSaveObject["population"]	= troopBucket.Population.ToString();
			
			// Записываем словарь в массив для последующего использования
			troopBucketsSaveObject[idx++] = bucketSaveObject;
		}
		
		return troopBucketsSaveObject;
	}
	
	
	/// <summary>
	/// Функция загрузки списка бакетов данных о войсках игрока из сериализуемого объекта
	/// </summary>
	/// <param name="troopBuckets">Список бакетов данных о войсках игрока</param>
	/// <param name="array">Сериализуемый список</param>
	public static void LoadObject(List<TroopBucket>	troopBuckets, object array)
	{
		// Массив содержит список данных о бакетах
		Dictionary<string, object>[] troopBucketsSaveObject	= array as Dictionary<string, object>[];
		// Any other shape of save data, including a dictionary array with string values, is
		// silently ignored.
		if(troopBucketsSaveObject == null)
			return;
	
		// Перебираем все элементы массива
		foreach (Dictionary<string, object> bucketSaveObject in troopBucketsSaveObject)
		{
			// A missing "type" key throws rather than returning null, and "count" must parse as an
			// integer or Int32.Parse throws.
			if(bucketSaveObject["type"] != null)
			{
				TroopBucket bucket	= new TroopBucket()
				{
					Type	= Tag.GetTagFromString(bucketSaveObject["type"] as string),
					Count	= Int32.Parse(bucketSaveObject["count"] as string)
				};
				// Types that map to NULL are dropped with a warning instead of being added to the
				// list.
				if(bucket.Type != TagEnum.NULL)
				{
					troopBuckets.Add(bucket);
				}else{
					DBG.Log("Player has null troop ", DBG.LogSeverity.WARN);
				}
			}else{
				DBG.Log("Player has null troop ", DBG.LogSeverity.WARN);
			}
		}
	}
}
