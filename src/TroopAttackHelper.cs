using System;
using System.Collections.Generic;
using UnityEngine;



public class TroopAttackHelper
{
	const float WALL_BREACH_DISTANCE = 10;
	TroopHelper troop;
	EntityController ec;
	
	
	/// Публичные свойства
	public TagEnum		damageBonusTarget;
	public TagEnum		projectileAnimation;
	public double 		timeOfDeath;
	public EntityController	attackTarget;
	public float		totalDamageDealt;
	
	double m_lastAttack;
	
	/// <summary>
	/// Конструктор хелпера атак
	/// </summary>
	/// <param name="troop">Хелпер войск</param>
	public TroopAttackHelper(TroopHelper troop)
	{
		this.troop = troop;
		this.ec = troop.ec;
	}
	
	/// <summary>
	/// Вызывается, когда наши войска добавляются в симуляцию
	/// </summary>
	public void OnAddedToSimulation()
	{
		/// Если юнит умеет стрелять
		if (troop.ec.IsRangedUnit()) {
			/// Загружаем анимацию выстрела для снаряда
			projectileAnimation = TroopConfig.GetProjectileAnimation(ec.entityId, ec.GetNation(), ec.GetLevel());
		}
		/// Загружаем цель для бонуса урона
		damageBonusTarget = TroopConfig.GetDamageBonusTarget(ec.entityId, ec.GetNation(), ec.GetLevel());
	}
	
	/// Функция сброса нанесённого урона в ноль
	public void Reset()
	{
		/// Сброс нанесённого юнитом урона
		totalDamageDealt = 0;
	}
	
	/// Функция атаки
	public void Attack()
	{	
		/// Запрос с пустым действием в случае окончания анимации
		Attack(()=>{});
	}
	/// <summary>
	/// Функция атаки
	/// </summary>
	/// <param name="OnComplete">Действие, которое нужно выполнить в случае окончания анимации атаки</param>
	public void Attack(Action OnComplete)
	{	
		/// Воспроизводим звук атаки для данного юнита
		AudioMgr.Play(ec, AudioClipAction.Attack);
		
		/// Юнит смотрит в сторону, куда он атакует
		ec.isobody.LookAt(attackTarget);
		// The direction is taken between base-bound centres, after LookAt, so the facing used by
		// the sprite comes from this vector.
		Vector3 dir = attackTarget.isobody.GetBaseBounds().center - ec.isobody.GetBaseBounds().center;
		ec.isobody.direction = dir;
		
		/// Воспроизводим анимацию атаки
		if(ec.entityId == TagEnum.batteringram)
		{
			// The ram plays its special attack animation only on its first hit against a wall;
			// once the skill is used, or against anything else, it plays attack2.
			if(ec.HasUsedBatteringRamSkill() || !attackTarget.HasTag(TagEnum.wall))
				ec.ChangeDisplayState(TagEnum.attack2, TagEnum.n);
			else
				ec.ChangeDisplayState(TagEnum.attack, TagEnum.n);
		}else{
			ec.ChangeDisplayState(TagEnum.attack, TagEnum.n);
		}
		
		/// Добавляем перед юнитом анимированный объект, который показывает его атаку
		TagEnum forwardAttackParticle = troop.forwardAttackParticle;
		if(forwardAttackParticle != TagEnum.NULL)
			ec.FireParticleInForward( forwardAttackParticle, troop.forwardAttackParticleOffset );
		
		if(ec.IsRangedUnit())
		{
			Projectile.Fire(projectileAnimation,	ec.isobody.GetBaseBounds().center, attackTarget,
					() => { // генерируем снаряд для дальнего боя
						/// Если у нас задан радиус взрыва
						if(troop.splashRadius > 0){
							/// Выбираем тег целей, попадающих под взрыв
							TagEnum targetTag = TagEnum.NULL;
							// A healer's splash covers its own side and a damaging splash covers
							// the other side, so healers tag their allies and others their
							// enemies.
							if(ec.HasTag(TagEnum.healer)){
								if(ec.HasTag(TagEnum.defender)){
									targetTag = TagEnum.defender;
								}else{
									targetTag = TagEnum.player_troop;
								}
							}else{
								if(ec.HasTag(TagEnum.defender)){
									targetTag = TagEnum.player_troop;
								}else{
									targetTag = TagEnum.defender;
								}
							}
							
							/// Получаем координаты цели
							Vector3 pos = Util.GetWorldCoordinatesOfPosition(attackTarget.isobody.position);
							/// Получаем список целей, попавших под радиус атаки
							List<EntityController> targets = Main.GetInstance().GetWorld().GetAllInAreaOfType((int)pos.x,(int)pos.y,(int)troop.splashRadius ,targetTag );
							/// Для каждой цели из списка
							foreach(EntityController target in targets){
								/// Если мы можем лечить и у цели нужно здоровье
								if(ec.HasTag(TagEnum.healer) && target.GetHealth() < target.GetMaxHealth()){
									/// Играем анимацию лечения для цели
									Util.ShowHealAnimation(target);
								}else{
									/// Играем анимацию урона для цели
									if(!ec.HasTag(TagEnum.healer)){
										// Healers show nothing on targets already at full health,
										// while the single-target branch below still shows damage
										// for them.
										Util.ShowDamageAnimation(ec, target);
									}
								}
							}
							// GetAllInAreaOfType hands out a shared list that must be released
							// after use; iterating it after this call is not valid.
							Main.GetInstance().GetWorld().ReleaseLastList();
						}else{
							if(ec.HasTag(TagEnum.healer) && attackTarget.GetHealth() < attackTarget.GetMaxHealth())
							{
								Util.ShowHealAnimation(attackTarget);
							}else{
								Util.ShowDamageAnimation(ec, attackTarget);
							}
						}
						/// Наносим урон юниту
						ApplyDamage();
						/// Перед окончанием анимации вызываем колбэк
						OnComplete();
					}
				);
		}else{
			// для ближнего боя
			Util.WaitSecondsDeterministic(0.5f, // add extra time at the end of the 3rd frame of attack
					() => { // для ближнего боя наносим урон
						// Melee damage lands half a second after the swing starts so the hit lines
						// up with the attack frames; the timer is deterministic so replays match.
						ApplyDamage();
						OnComplete();	
					}
				);
		}
	}
	
	/// <summary>
	/// Быстрый приблизительный расчёт урона, который нанесёт юнит цели (без учёта бонусов и ловушек)
	/// </summary>
	/// <param name="target">Хелпер цели</param>
	/// <returns>Нанесённый уровень урона</returns>
	public float GetApproximateDamageDoneToTarget_FAST(EntityController target)
	{
		/// Текущий урон юнита
		float damageDone	= troop.damage;
		
		/// Если у цели есть тег множителя урона и таран ещё не использовал своё умение
		if(target.HasTag(damageBonusTarget) && !(ec.entityId == TagEnum.batteringram && ec.HasUsedBatteringRamSkill()))
			damageDone *= troop.damageBonusModifer;			/// Нанесённый  урон умножаем на  множитель урона
		
		/// Возвращаем нанесённый урон
		return damageDone;
	}
	/// <summary>
	/// Получение количества урона, который нанесёт юнит цели
	/// </summary>
	/// <param name="target">Цель</param>
	/// <returns>Нанесённый урон</returns>
	public float GetDamageDoneToTarget(EntityController target)
	{
		/// Текущий урон юнита
		float damageDone	= troop.damage;
		// Bonus points are percentages summed across all matching perks and then applied once; for
		// example, 10 soldier plus 5 siege plus 20 boost gives 35, turning 40 damage into 54.
		float bonusAttack	= 0;
		
		/// Если у цели есть тег множителя урона и таран ещё не использовал своё умение
		if(target.HasTag(damageBonusTarget) && !(ec.entityId == TagEnum.batteringram && ec.HasUsedBatteringRamSkill()))
			damageDone *= troop.damageBonusModifer;			/// Нанесённый  урон умножаем на  множитель урона
		
		/// Если юнит в режиме берсерка
		if(ec.IsBerserk())
			damageDone *= ec.BerserkDamageBonus();

		/// Применяем перки юнита:
		
		/// Дополнительные очки лечения для обозов снабжения
		if(ec.HasTag(TagEnum.supplywagon))
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_SUPPLYWAGON_HEAL_BONUS);
		/// Появляются дополнительные очки урона для солдат
		if(ec.HasTag(TagEnum.soldier))
		{
			// A unit with several tags collects every matching bonus, so the order of these checks
			// does not change the total.
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_SOLDIER_ATTACK_BONUS);
			if(target.HasTag(TagEnum.building))
				bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_SOLDIER_SIEGE_BONUS);
		}
		/// Появляются дополнительные очки урона для лучников
		if(ec.HasTag(TagEnum.archer))
		{
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_ARCHER_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для кавалерии
		if(ec.HasTag(TagEnum.cavalry))
		{
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_CAVALRY_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для конных стрелков
		if(ec.HasTag(TagEnum.rangedcav))
		{
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_RANGEDCAV_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для дальнобойных осадных частей
		if(ec.HasTag(TagEnum.rangedsiege))
		{
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_RANGEDSIEGE_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для генерала
		if(ec.HasTag(TagEnum.general))
		{
			bonusAttack	+= ec.pm.GetTotalStat(TagEnum.TECH_GENERAL_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для наемников
		if(ec.HasTag(TagEnum.mercenary))
		{
			bonusAttack += ec.pm.GetTotalStat(TagEnum.TECH_MERCENARY_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для солдат защитников
		if(ec.HasTag(TagEnum.defender))
		{
			bonusAttack += ec.pm.GetTotalStat(TagEnum.DEFENDER_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для пехоты защитников
		if(ec.HasTag(TagEnum.defender_infantry))
		{
			bonusAttack += ec.pm.GetTotalStat(TagEnum.TECH_DEFENDER_INFANTRY_ATTACK_BONUS);
		}
		/// Появляются дополнительные очки урона для тарана
		if(ec.HasTag(TagEnum.batteringram))
		{
			bonusAttack += ec.pm.GetTotalStat(TagEnum.TECH_WALLBREAKER_ATTACK_BONUS);
		}
		/// Дополнительных урон по "заказу"
		bonusAttack			+= ec.pm.GetTotalStat(TagEnum.boost_attack_damage);
		/// Применяем дополнительный урон к нашему урону
		damageDone *= (bonusAttack+100)/100;
		
		/// Если юнит лечит, меняем знак нанесённого урона на противоположный
		if(ec.HasTag(TagEnum.healer))
			damageDone *= -1;
		
		/// Если юнит принадлежит войскам игрока
		if(ec.GetTagComponent().HasTag(TagEnum.player_troop))
		{
			/// Получаем все "замедляющие" ловушки
			IList<EntityController> slowTraps	= Main.GetInstance().tagQuery.Get(TagEnum.trap_slow);
			// Only the first slow trap in range that can reduce damage applies; for example, a
			// reduction of 25 turns 54 into 40.5, and overlapping traps never stack.
			foreach(EntityController slowTrap in slowTraps)
			{
				/// Если юнит в зоне действия ловушки и она может снизить урон
				if(Util.AttackerRangeCheck(ec, slowTrap, slowTrap.GetRange()) && slowTrap.ShouldDamageReduction())
				{
					/// Снижаем урон на указанное в ловушке значение
					damageDone 	*= (100f - slowTrap.GetDamageReduction())/100f;
					break;
				}
			}
		}
		
		// A healer returns a negative value, which ApplyAttackDamage treats as healing.
		return damageDone;
	}
	
	/// <summary>
	/// Внутренняя функция нанесения урона
	/// </summary>
	void ApplyDamage ()
	{ 
		/// Получаем нанесённый урон
		float appliedDamage = GetDamageDoneToTarget(attackTarget);
		/// Если радиус взрыва больше нуля
		if(troop.splashRadius > 0)
		{
			/// Метод взрывного урона
			DoSplashDamage(appliedDamage);
		}else{
			/// обычная атака по юниту
			float damageDealt =	attackTarget.ApplyAttackDamage( appliedDamage , ec.pm);
			/// записываем общий нанесённый урон
			totalDamageDealt += damageDealt;
		}
		
		/// Цель отвечает на атаку, если она ещё не атакует нападающего и не собирается
		bool checkedBeforeAttacking = attackTarget.HasTag (TagEnum.retarget_to_attacking_defender) && attackTarget.HasTag (TagEnum.player_troop);
		// Allies hitting allies, which includes healing, must not trigger a counter-attack.
		bool unitAreBothPlayerOrDefender = (ec.HasTag(TagEnum.player_troop) && attackTarget.HasTag(TagEnum.player_troop)) || (ec.HasTag(TagEnum.defender) && attackTarget.HasTag(TagEnum.defender));
		if(ec.HasTag(TagEnum.healer) ==false && !unitAreBothPlayerOrDefender && (checkedBeforeAttacking || attackTarget.HasTag (TagEnum.defender))
		   && attackTarget.IsBeingAttackedByTheirTarget() == false && attackTarget.IsRallying()==false){
			/// цель атакует нападающего, если она не таран
			if (attackTarget.entityId != TagEnum.batteringram) {
				// A ram never switches to its attacker, but its allies are still called.
				attackTarget.SetAttackTarget(ec); }
			/// цель зовёт союзников на помощь
			TargetAsksForHelp(attackTarget);}
			
		/// Если атакованный юнит был убит
		if(attackTarget.IsDead())
		{
			/// Если это была стена, перенацеливаем все войска в пределах дистанции пролома
			if(attackTarget.IsWall()) {
				/// Получаем список войск игрока рядом со стеной
				List<EntityController> playerTroopList	= Util.GetUnitsByTagByLocation(TagEnum.player_troop, attackTarget.isobody.position, WALL_BREACH_DISTANCE);
				/// Перебираем каждую цель в списке
				foreach(EntityController e in playerTroopList) {
					/// выбираем новую цель
					e.Retarget();
				}
				/// получаем второй список - обороняющихся войск, находящихся рядом с стеной
				IList<EntityController>	listDefender	= Util.GetUnitsByTagByLocation(TagEnum.defender, attackTarget.isobody.position, WALL_BREACH_DISTANCE);
				/// Перенацеливаем обороняющиеся войска
				foreach(EntityController e in listDefender) {
					/// выбираем новую цель
					e.Retarget();
				}
			}
		}
		
		/// Если юнит не стреляет
		if(!ec.IsRangedUnit())
		{
			/// Добавляем анимацию нанесения урона
			Util.ShowDamageAnimation(ec, attackTarget);
		}
		
		/// Если таран впервые ударил по стене, отмечаем использование его умения
		if(ec.entityId == TagEnum.batteringram && !ec.HasUsedBatteringRamSkill() && attackTarget.HasTag(TagEnum.wall))
			ec.SetUsedBatteringRamSkill();
		
		/* LOGIC TEST */
		if(GlobalVars.combatDebug)
			ec.AddBubbleText(appliedDamage.ToString());
	
		// The attack cooldown is counted from when damage lands, not from when the animation
		// started.
		m_lastAttack = Main.getTime();
	}
	
	/// <summary>
	/// Archers nearby are asked first so they get the first chance at the attacker under
	/// AttackLimiter; the other units are handled after.
	/// </summary>
	void TargetAsksForHelp(EntityController attackTarget)
	{
		TagEnum opponent;
		TagEnum friend;
		
		if ( attackTarget.HasTag (TagEnum.defender) ) {
			/// если цель - защитник, то противник - войска игрока
			opponent	= TagEnum.player_troop;
			friend		= TagEnum.defender;
		} else {
			opponent	= TagEnum.defender;
			friend		= TagEnum.player_troop;
		}
		
		/// Получаем всех союзников цели в определённом радиусе		
		var units = Util.GetEntitiesInIsoAreaOfType (attackTarget.isobody.position, 2.0f, friend);
		foreach(var helper in units) {
			/// Если юнит не убит, является лучником и ещё не атакует противника
			if(helper.IsDead() == false && helper.HasTag (TagEnum.archer) && helper != attackTarget && !helper.IsAttacking(opponent) && AttackLimiter.ShouldAttack(helper, ec)) {				
				helper.SetAttackTarget (ec); /// лучник атакует нападающего
				AttackLimiter.ReportStartAttack(helper, ec);
			}
		}
		
		/// остальным юнитам общий случай
		foreach(var helper in units) {
			/// Если юнит не убит
			if (helper.IsDead() == false) {
				// Player troops join only when they carry the retarget tag, are not ranged
				// cavalry, and are not a ram that still has its wall skill.
				bool retargetableDefender = helper.HasTag(TagEnum.retarget_to_attacking_defender ) && helper.HasTag (TagEnum.player_troop);
				bool notRangedcav = !helper.HasTag(TagEnum.rangedcav);
				bool notBuildingOrUsedBatteringRam = !helper.HasTag(TagEnum.batteringram) || helper.HasUsedBatteringRamSkill();
				if ( helper.HasTag (TagEnum.defender) || 
					(retargetableDefender && notRangedcav && notBuildingOrUsedBatteringRam) ){
					/// если юнит не лучник и ещё не атакует противника,
					/// то он атакует нападающего
					if(!helper.HasTag (TagEnum.archer) && helper != attackTarget && !helper.IsAttacking(opponent) && AttackLimiter.ShouldAttack(helper, ec)) {
						helper.SetAttackTarget (ec);
						AttackLimiter.ReportStartAttack(helper, ec);
					}
				}
			}
		}
		
		// This releases the list obtained from GetEntitiesInIsoAreaOfType above.
		Main.GetInstance().GetWorld().ReleaseLastList();
	}
	
	/* Если солдат или кавалерия атакует защитника, чья текущая цель не солдат и не кавалерия,
	 * то защитник переключается на атакующего */
	void DoSoldierCavalryEdgeCase()
	{
		if(Tag.HasTag(ec, TagEnum.soldier) || Tag.HasTag(ec, TagEnum.cavalry)) {
			if(Tag.HasTag(attackTarget, TagEnum.defender) && attackTarget.GetCurrentTarget() && !Tag.HasTag(attackTarget.GetCurrentTarget(), TagEnum.soldier) && !Tag.HasTag(attackTarget.GetCurrentTarget(), TagEnum.cavalry) && !ec.IsDead())
				attackTarget.SwitchTarget(ec);
		}
	}
	
	/// <summary>
	///  Метод применения взрывного урона
	/// </summary>
	/// <param name="appliedDamage">Урон, который наносит юнит подрывник</param>
	void DoSplashDamage(float appliedDamage)
	{
		/// Определяем тег целей, которые попадут под взрыв
		TagEnum	targetTag = TagEnum.NULL;
		
		if(ec.HasTag(TagEnum.healer)) {
			/// проверяем, является ли подрывник защитником
			if(ec.HasTag(TagEnum.defender)) {
				/// назначаем целью обороняющиеся войска
				targetTag = TagEnum.defender;
			}else{
				/// назначаем целью войска игрока
				targetTag = TagEnum.player_troop;
			}
		}else{
			// A non-defender damaging splash hits its structure target directly, because the area
			// query below only returns defenders.
			if(ec.HasTag(TagEnum.defender)) {
				/// назначаем целью войска игрока
				targetTag = TagEnum.player_troop;
			}else{
				/// обработка взрыва подрывника, если у цели тег "building", "shipment","wall"
				if(attackTarget != null) {
					/// Если цель был "building", "shipment","wall"
					if(attackTarget.HasTag(TagEnum.building) || attackTarget.HasTag(TagEnum.shipment) || attackTarget.HasTag(TagEnum.wall)) {
						/// наносим урон указанной цели 
						float damageHealed = attackTarget.ApplyAttackDamage(appliedDamage , ec.pm);
						totalDamageDealt += damageHealed;
					}
				}
				/// под взрыв попадают обороняющиеся войска
				targetTag = TagEnum.defender;
			}
		}
		/// Получаем координаты цели для расчета урона взрыва
		Vector3 pos = Util.GetWorldCoordinatesOfPosition(attackTarget.isobody.position);
		/// Получаем войска, соответсвующие условиями указанными выше
		List<EntityController> targets = Main.GetInstance().GetWorld().GetAllInAreaOfType((int) pos.x,(int)pos.y,(int)troop.splashRadius,targetTag);
		
		foreach(EntityController target in targets) {
			// For healer splashes the damage is negative, so this sum goes down as units are
			// healed.
			float damageHealed = target.ApplyAttackDamage(appliedDamage , ec.pm);
			totalDamageDealt += damageHealed;
		}
		
		// This releases the shared list returned by GetAllInAreaOfType.
		Main.GetInstance().GetWorld().ReleaseLastList();
	}
	
	/// <summary>
	/// Проверка, может ли атаковать юнит
	/// </summary>
	/// <returns>true если может атаковать</returns>
	public bool CanAttack()
	{
		// The time since the last attack must strictly exceed attackSpeed, and range is currently
		// always satisfied.
		return Main.getTime() - m_lastAttack > troop.attackSpeed && ec.IsDead() ==false && IsInFiringRangeOfTarget();
	}
	
	/// <summary>
	/// Проверка, может ли ударить юнит
	/// </summary>
	/// <returns>true, если может ударить</returns>
	bool CanGridAttack()
	{
		return Main.getTime() - m_lastAttack > troop.attackSpeed && ec.IsDead() ==false && IsInGridFiringRangeOfTarget();
	}
	
	/// <summary>
	/// Проверка, входим ли мы в диапазон атаки цели
	/// </summary>
	/// <returns>всегда true</returns>
	public bool IsInFiringRangeOfTarget()
	{
		// Range is not checked here; the grid variant below performs the real check.
		return true;
	}
	
	/// <summary>
	/// Проверка, входим ли мы в диапазон атаки цели в пределах сетки
	/// </summary>
	/// <returns>true, если да</returns>
	public bool IsInGridFiringRangeOfTarget()
	{
		bool result = false;
		
		// With no target there is nothing in range, so this returns false.
		if(attackTarget){
			result	 	= Util.AttackerGridRangeCheck(attackTarget, ec);
		}
		
		return result;
	}
	
	/// <summary>
	/// Реакция на насмешку
	/// </summary>
	/// <param name="taunter">Юнит, который насмехался над нами</param>
	public void Taunt(EntityController taunter)
	{
		// The taunter overrides the current target immediately, and the cooldown is left
		// unchanged.
		attackTarget = taunter;
		
	}
}
