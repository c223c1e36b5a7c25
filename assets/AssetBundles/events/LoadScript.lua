-- セーブデータを読み込んだ時の手直し (データの更新で合わなくなったものを直す)
return function()
	-- とびらのカギは1つまで
	event:subitemrarebag(112, 1)
end
